using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WriteLineTest
{
    public class BluetoothAddress
    {
        /// <summary>
        /// Start, End and Current hold 48-bit addresses packed as produced by ToValue.
        /// </summary>
        public ulong Start { get; set; }
        public ulong End { get; set; }
        public ulong Current { get; set; }
    }

    /// <summary>
    /// 蓝牙地址管理类
    /// </summary>
    public class SystemBluetoothAddress
    {
        public static ulong ToValue(byte[] addr)
        {
            if (addr == null || addr.Length != 6)
            {
                return 0;
            }

            List<byte> ls = new List<byte>();
            ls.AddRange(Enumerable.Reverse(addr));
            ls.Add(0);
            ls.Add(0);
            return BitConverter.ToUInt64(ls.ToArray());
        }

        public static byte[] ToBytes(ulong value)
        {
            // GetBytes follows the machine's byte order; on little-endian hardware 0x112233445566
            // yields 66 55 44 33 22 11 00 00.
            byte[] addr = BitConverter.GetBytes(value);
            // Reversed in place, the most significant byte comes first: 00 00 11 22 33 44 55 66.
            Array.Reverse(addr);

            // Skip(2) drops the two high bytes, so any bits above 48 are lost.
            return Enumerable.Skip(addr, 2).ToArray();
        }

        public List<BluetoothAddress> AddrInfo { get; set; } = new List<BluetoothAddress>();
    }

}
