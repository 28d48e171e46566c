// Stand-in, not the real dongle: the frequency calibration dongle's side of DongleBoards' frames
// (request FF cmd len(2) payload sum, reply EE cmd status len(2) payload sum).
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceStub
{
    public class DongleStub : Device
    {
        public byte[] InitData;
        public sbyte Rssi, Param;
        public short FreqOffset;
        public byte ConnectStatus;
        public bool BadSum;

        public DongleStub(string[] args)
        {
            InitData = Hex(Option(args, "--init", "A1A2A3A4A5A6A7A8A9"));
            Rssi = sbyte.Parse(Option(args, "--rssi", "-50"));
            Param = sbyte.Parse(Option(args, "--param", "5"));
            FreqOffset = short.Parse(Option(args, "--offset", "12"));
            ConnectStatus = byte.Parse(Option(args, "--connect", "0"));
            BadSum = args.Contains("--badsum");
        }

        public override List<byte[]> Receive(byte[] data)
        {
            List<byte[]> replies = new List<byte[]>();
            rx.AddRange(data);
            while (rx.Count > 0)
            {
                if (rx[0] != 0xFF)
                {
                    rx.RemoveAt(0);
                    continue;
                }
                if (rx.Count < 5) break;
                int len = rx[2] | rx[3] << 8;
                if (rx.Count < 5 + len) break;
                byte[] req = rx.Take(5 + len).ToArray();
                rx.RemoveRange(0, req.Length);
                if ((byte)req.Take(req.Length - 1).Sum(b => b) == req[^1]) replies.AddRange(Handle(req[1], req.Skip(4).Take(len).ToArray()));
            }
            return replies;
        }

        List<byte[]> Handle(byte cmd, byte[] payload)
        {
            List<byte[]> replies = new List<byte[]>();
            switch (cmd)
            {
                case 0x02:
                case 0x00:
                    replies.Add(Reply(cmd, 0, cmd == 0x00 ? InitData : new byte[0]));
                    break;
                case 0x01:
                    if (payload.Length != 10) break;
                    replies.Add(ConnectStatus == 0 ? Reply(cmd, 0, new byte[0]) : Reply(cmd, 1, new[] { ConnectStatus }));
                    break;
                case 0x03:
                    replies.Add(Reply(cmd, 0, new[] { (byte)Rssi }));
                    break;
                case 0x04:
                    replies.Add(Reply(cmd, 0, new byte[0]));
                    replies.Add(Reply(cmd, 0, new[] { (byte)Param, (byte)FreqOffset, (byte)(FreqOffset >> 8) }));
                    break;
                case 0x05:
                    replies.Add(Reply(cmd, 0, new byte[] { 0x16 }));
                    break;
            }
            return replies;
        }

        byte[] Reply(byte cmd, byte status, byte[] payload)
        {
            List<byte> frame = new List<byte> { 0xEE, cmd, status, (byte)payload.Length, (byte)(payload.Length >> 8) };
            frame.AddRange(payload);
            frame.Add((byte)(frame.Sum(b => b) + (BadSum ? 1 : 0)));
            return frame.ToArray();
        }
    }
}
