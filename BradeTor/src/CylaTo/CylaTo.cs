/*
 * Builds every request frame for the chip's serial bootloader and parses its replies, keeping no
 * connection state between calls. Each public request builder has a matching _Check that returns
 * false for any malformed or mismatched reply. Builders pack their fields with U8 and I32 and hand
 * them to Frame, which adds the type, cmd and length header and doubles every 0x10. Checks go
 * through Payload, which undoes the doubling and validates the header and length, and then Status
 * or FlashRead extract the fields. The two config buffers are separate templates for callers to
 * fill, and CRC16_CCITT lets a local buffer be compared with the chip's ReadCRC16 result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BradeTor;

namespace CylaTo
{
    /// <summary>
    /// The chip's serial bootloader protocol: builds every request that WorkOnBoards sends and
    /// parses every reply. Frame: 10 02 | type | cmd | len (u16) | payload | 10 03, every 0x10
    /// between the markers sent twice; numbers little-endian.
    /// </summary>
    public class CylaTo
    {
        /// <summary>
        /// Config area templates: old layout (0x2000 bytes, BD_ADDR record at 4, value at 8) and
        /// new layout (0x4000 bytes, BD_ADDR record at 0x2100, value at 8451).
        /// </summary>
        public byte[] cfg_data_buff = CfgTemplate(0x2000, 4, new byte[] { 0x01, 0x00, 0x06, 0x00 });
        /// <summary>
        /// In the new layout the 3-byte header at 0x2100 ends at 0x2103, which is 8451 in decimal,
        /// so the value starts there. In the old layout the 4-byte header at 4 ends at 8.
        /// </summary>
        public byte[] new_cfg_data_buff = CfgTemplate(0x4000, 0x2100, new byte[] { 0x01, 0x06, 0x00 });

        /// <summary>
        /// Every byte outside the header stays 0xFF. recordAddr plus the header length must not
        /// exceed size, or Array.Copy throws.
        /// </summary>
        private static byte[] CfgTemplate(int size, int recordAddr, byte[] header)
        {
            byte[] buff = Enumerable.Repeat((byte)0xFF, size).ToArray();
            Array.Copy(header, 0, buff, recordAddr, header.Length);
            return buff;
        }

        /// <summary>
        /// The header fields are stuffed together with the payload. A 16-byte payload therefore has
        /// a length low byte of 0x10, which is doubled too: 10 02 type cmd 10 10 00, then the
        /// payload, then 10 03.
        /// </summary>
        private static byte[] Frame(FRAME_TYPE type, int cmd, params byte[][] fields)
        {
            byte[] payload = fields.SelectMany(f => f).ToArray();
            // The length is written as two bytes, low byte first, so the payload must stay below
            // 0x10000 bytes. cmd is cut to its low byte.
            List<byte> body = new List<byte> { (byte)type, (byte)cmd, (byte)payload.Length, (byte)(payload.Length >> 8) };
            body.AddRange(payload);
            List<byte> frame = new List<byte> { 0x10, 0x02 };
            foreach (byte b in body)
            {
                frame.Add(b);
                // Only bytes between the start and end markers are doubled. The markers stay
                // single, which is how Payload tells a data 0x10 from a marker.
                if (b == 0x10) frame.Add(b);
            }
            frame.Add(0x10);
            frame.Add(0x03);
            return frame.ToArray();
        }

        private static byte[] Frame(FRAME_STANDARD_CMD cmd, params byte[][] fields)
        {
            return Frame(FRAME_TYPE.STANDARD, (int)cmd, fields);
        }

        private static byte[] U8(int value)
        {
            return new byte[] { (byte)value };
        }

        /// <summary>
        /// BitConverter.GetBytes uses machine byte order, which is little-endian on Windows,
        /// matching the order the frame expects.
        /// </summary>
        private static byte[] I32(int value)
        {
            return BitConverter.GetBytes(value);
        }

        /// <summary>
        /// Returns the payload of a reply of the given type and cmd, or null when the frame is
        /// broken or its payload is shorter than minLen (longer than maxLen, when given).
        /// </summary>
        private static byte[] Payload(byte[] rxd, FRAME_TYPE type, int cmd, int minLen, int maxLen = -1)
        {
            // Eight bytes is the smallest valid frame: two start bytes, a four-byte header with an
            // empty payload, and two end bytes.
            if (rxd == null || rxd.Length < 8) return null;
            if (rxd[0] != 0x10 || rxd[1] != 0x02 || rxd[rxd.Length - 2] != 0x10 || rxd[rxd.Length - 1] != 0x03) return null;
            List<byte> body = new List<byte>();
            for (int i = 2; i < rxd.Length - 2; i++)
            {
                if (rxd[i] == 0x10)
                {
                    // A lone 0x10, or a doubled 0x10 cut off by the end marker, makes the whole
                    // reply invalid instead of being guessed at.
                    if (i + 1 >= rxd.Length - 2 || rxd[i + 1] != 0x10) return null;
                    i++;
                }
                body.Add(rxd[i]);
            }
            if (body.Count < 4 || body[0] != (byte)type || body[1] != (byte)cmd) return null;
            int len = body[2] | (body[3] << 8);
            // The declared length must equal the unstuffed payload count exactly. For example, a
            // status reply declares 04 00 and carries four payload bytes, so body.Count is 8.
            if (len != body.Count - 4 || len < minLen || (maxLen >= 0 && len > maxLen)) return null;
            return body.Skip(4).ToArray();
        }

        /// <summary>
        /// A reply whose payload is one int32 (a status, an address, a count or a rate).
        /// </summary>
        private static bool Status(byte[] rxd, FRAME_TYPE type, int cmd, out int value)
        {
            value = 0;
            // minLen and maxLen are both 4, so a status reply with a longer or shorter payload is
            // rejected, not truncated.
            byte[] payload = Payload(rxd, type, cmd, 4, 4);
            if (payload == null) return false;
            value = BitConverter.ToInt32(payload, 0);
            return true;
        }

        private static bool Status(byte[] rxd, FRAME_STANDARD_CMD cmd, out int value)
        {
            return Status(rxd, FRAME_TYPE.STANDARD, (int)cmd, out value);
        }

        public byte[] SlipSEQ()
        {
            // This is not a frame, only the two bytes of the SLIP_SEQ value. They are sent high
            // byte first, unlike the little-endian numbers inside frames.
            return new byte[] { (byte)((int)FRAME_LINK_CMD.SLIP_SEQ >> 8), (byte)((int)FRAME_LINK_CMD.SLIP_SEQ & 0xFF) };
        }

        public byte[] Link()
        {
            return Frame(FRAME_TYPE.LINK, (int)FRAME_LINK_CMD.LINK_RESET);
        }

        public bool Link_Check(byte[] rxd)
        {
            // Both limits are 0, so a link reset reply must carry an empty payload.
            return Payload(rxd, FRAME_TYPE.LINK, (int)FRAME_LINK_RSP.LINK_RESET_RSP, 0, 0) != null;
        }

        public byte[] Baudrate(int baudrate)
        {
            return Frame(FRAME_TYPE.LINK, (int)FRAME_LINK_CMD.SET_BAUDRATE, I32(baudrate));
        }

        public bool Baudrate_Check(byte[] rxd, out int baudrate)
        {
            // The out value is the int32 the chip sends back, not the rate that was requested.
            return Status(rxd, FRAME_TYPE.LINK, (int)FRAME_LINK_RSP.SET_BAUDRATE_RSP, out baudrate);
        }

        public byte[] ReadID(FLASH_CS cs, FLASH_CLOCK clock, FLASH_WIDTH width, int delay, FLASH_OPERATION_PARAM op, int param)
        {
            // The payload is nine bytes: cs as one byte, clock as an int32, then width, delay, op
            // and param as one byte each.
            return Frame(FRAME_STANDARD_CMD.READ_ID_CMD, U8((int)cs), I32((int)clock), U8((int)width), U8(delay), U8((int)op), U8(param));
        }

        public bool ReadID_Check(byte[] rxd, out byte[] romid, out byte[] flashid, out byte[] chipid)
        {
            romid = flashid = chipid = null;
            // The payload must be exactly 24 bytes: 4 of ROM ID, 4 of flash ID, and the remaining
            // 16 as chip ID.
            byte[] payload = Payload(rxd, FRAME_TYPE.STANDARD, (int)FRAME_STANDARD_RSP.READ_ID_RSP, 24, 24);
            if (payload == null) return false;
            romid = payload.Take(4).ToArray();
            flashid = payload.Skip(4).Take(4).ToArray();
            chipid = payload.Skip(8).ToArray();
            return true;
        }

        public byte[] DisableWDT(int bits, int addr, uint value)
        {
            // bits is sent as one byte, then addr and value as four bytes each. The uint overload
            // keeps the bits of values above int.MaxValue.
            return Frame(FRAME_STANDARD_CMD.LOAD_PATCH_CMD_DISABLE_WDT, U8(bits), I32(addr), BitConverter.GetBytes(value));
        }

        public bool DisableWDT_Check(byte[] rxd, out int status)
        {
            return Status(rxd, FRAME_STANDARD_CMD.LOAD_PATCH_CMD_DISABLE_WDT, out status);
        }

        public byte[] Unlock()
        {
            return Frame(FRAME_STANDARD_CMD.SECURE_UNLOCK_CMD);
        }

        public bool Unlock_Check(byte[] rxd, out int status)
        {
            return Status(rxd, FRAME_STANDARD_CMD.SECURE_UNLOCK_CMD, out status);
        }

        /// <summary>
        /// SPI flash pass-through: cs, mode (1 read, 2 write), txBits, rxLen and the txBits / 8
        /// command bytes, cmd or defaultCmd when cmd is null.
        /// </summary>
        private static byte[] FlashCmd(FLASH_CS cs, int mode, int txBits, int rxLen, byte[] cmd, byte[] defaultCmd)
        {
            // The command buffer holds txBits / 8 bytes; a shorter cmd leaves trailing zeros and a
            // longer one is cut. For example, txBits 8 with cmd null sends the single default
            // byte, txBits 40 sends all five ReadFlashInfoEx default bytes, and txBits below 8
            // sends none.
            byte[] tx = new byte[txBits / 8];
            byte[] src = cmd ?? defaultCmd;
            Array.Copy(src, tx, Math.Min(src.Length, tx.Length));
            // Every pass-through request uses this one command code. Only mode, the bit count,
            // rxLen and the bytes differ, and txBits and rxLen each go as two little-endian bytes.
            return Frame(FRAME_STANDARD_CMD.READ_FLASH_STATUS_CMD, U8((int)cs), U8(mode),
                BitConverter.GetBytes((ushort)txBits), BitConverter.GetBytes((ushort)rxLen), tx);
        }

        /// <summary>
        /// Status and the bytes read of a pass-through reply; null when broken.
        /// </summary>
        private static byte[] FlashRead(byte[] rxd, out int status)
        {
            status = 0;
            // Only a lower bound applies: the reply is the int32 status followed by however many
            // bytes the chip read, with no upper limit.
            byte[] payload = Payload(rxd, FRAME_TYPE.STANDARD, (int)FRAME_STANDARD_RSP.READ_FLASH_STATUS_RSP, 4);
            if (payload == null) return null;
            status = BitConverter.ToInt32(payload, 0);
            return payload.Skip(4).ToArray();
        }

        public byte[] ReadFlashStatus(FLASH_CS cs, int mode, int txBits, int rxLen, byte[] cmd)
        {
            return FlashCmd(cs, mode, txBits, rxLen, cmd, new byte[] { 0x05 });
        }

        public bool ReadFlashStatus_CheckEx(byte[] rxd, byte[] cmd, out int status, out byte value)
        {
            value = 0;
            byte[] data = FlashRead(rxd, out status);
            // value is the first data byte after the status. A reply that has a status but no data
            // bytes returns false.
            if (data == null || data.Length == 0) return false;
            value = data[0];
            return true;
        }

        /// <summary>
        /// isProtected: the register read holds block-protect bits (status register 1: BP4..BP0,
        /// status register 2: CMP and SRP1).
        /// </summary>
        public bool ReadFlashStatus_Check(byte[] rxd, byte[] cmd, out int status, out bool isProtected)
        {
            isProtected = false;
            if (!ReadFlashStatus_CheckEx(rxd, cmd, out status, out byte value)) return false;
            // For example, cmd 0x35 returning 0x02 gives 0x02 & 0x42 = 0x02, so protected. The
            // default read returning 0x02 gives 0x02 & 0x7C = 0, so not protected.
            int mask = (cmd != null && cmd.Length > 0 && cmd[0] == 0x35) ? 0x42 : 0x7C;
            isProtected = (value & mask) != 0;
            return true;
        }

        public byte[] WriteFlashInfo(FLASH_CS cs, int mode, int txBits, int rxLen, byte[] cmd)
        {
            return FlashCmd(cs, mode, txBits, rxLen, cmd, new byte[] { 0x06 });
        }

        public bool WriteFlashInfo_Check(byte[] rxd, out int status)
        {
            // true only means the reply parsed; the status value is left for the caller to judge.
            return FlashRead(rxd, out status) != null;
        }

        public byte[] WriteFlashStatus(FLASH_CS cs, int mode, int txBits, int rxLen, byte[] cmd)
        {
            return FlashCmd(cs, mode, txBits, rxLen, cmd, new byte[] { 0x01, 0x00, 0x00 });
        }

        public bool WriteFlashStatus_Check(byte[] rxd, out int status)
        {
            return FlashRead(rxd, out status) != null;
        }

        public byte[] ReadFlashInfoEx(FLASH_CS cs, int mode, int txBits, int rxLen, byte[] cmd)
        {
            return FlashCmd(cs, mode, txBits, rxLen, cmd, new byte[] { 0x0B, 0x00, 0x00, 0x00, 0x00 });
        }

        /// <summary>
        /// isBootErased: every byte read from the start of the flash is 0xFF.
        /// </summary>
        public bool ReadFlashInfoEx_Check(byte[] rxd, out int status, out bool isBootErased)
        {
            isBootErased = false;
            byte[] data = FlashRead(rxd, out status);
            if (data == null || data.Length == 0) return false;
            // The check covers however many bytes the chip returned, which depends on the rxLen
            // sent with ReadFlashInfoEx.
            isBootErased = data.All(b => b == 0xFF);
            return true;
        }

        public byte[] EraseFlash(int addr, int size)
        {
            return Frame(FRAME_STANDARD_CMD.ERASE_CMD, I32(addr), I32(size));
        }

        public bool EraseFlash_Check(byte[] rxd, out int status)
        {
            return Status(rxd, FRAME_STANDARD_CMD.ERASE_CMD, out status);
        }

        public byte[] SetVerify(VERIFY_SET verify)
        {
            return Frame(FRAME_STANDARD_CMD.VERIFY_ENABLE_CMD, U8((int)verify));
        }

        public bool SetVerify_Check(byte[] rxd, out int status)
        {
            return Status(rxd, FRAME_STANDARD_CMD.VERIFY_ENABLE_CMD, out status);
        }

        public byte[] SetFlashParam(FLASH_CLOCK clock, FLASH_WIDTH width, int delay)
        {
            return Frame(FRAME_STANDARD_CMD.WRITE_BOOST_CMD, I32((int)clock), U8((int)width), U8(delay));
        }

        public bool SetFlashParam_Check(byte[] rxd, out int status)
        {
            return Status(rxd, FRAME_STANDARD_CMD.WRITE_BOOST_CMD, out status);
        }

        public byte[] WritePartData(PART_TYPE part, int addr, int size)
        {
            return Frame(FRAME_STANDARD_CMD.WRITE_PART_CMD, U8((int)part), I32(addr), I32(size));
        }

        public bool WritePartData_Check(byte[] rxd, out int addr)
        {
            return Status(rxd, FRAME_STANDARD_CMD.WRITE_PART_CMD, out addr);
        }

        public byte[] WriteData(int addr, int len, byte[] data)
        {
            // len is sent as its own int32 before the data bytes, and this method does not compare
            // it with data.Length.
            return Frame(FRAME_STANDARD_CMD.WRITE_CMD, I32(addr), I32(len), data);
        }

        public bool WriteData_Check(byte[] rxd, out int count)
        {
            return Status(rxd, FRAME_STANDARD_CMD.WRITE_CMD, out count);
        }

        public byte[] ReadCRC16(int addr, int size)
        {
            return Frame(FRAME_STANDARD_CMD.READ_CRC16_CMD, I32(addr), I32(size));
        }

        public bool ReadCRC16_Check(byte[] rxd, out int crc)
        {
            return Status(rxd, FRAME_STANDARD_CMD.READ_CRC16_CMD, out crc);
        }

        public byte[] ReadPartData(PART_TYPE part)
        {
            return Frame(FRAME_STANDARD_CMD.READ_PART_CMD, U8((int)part));
        }

        public bool ReadPartData_Check(byte[] rxd, out int addr, out int size)
        {
            addr = size = 0;
            // The payload must be exactly 8 bytes: the partition's int32 address, then its int32
            // size.
            byte[] payload = Payload(rxd, FRAME_TYPE.STANDARD, (int)FRAME_STANDARD_RSP.READ_PART_RSP, 8, 8);
            if (payload == null) return false;
            addr = BitConverter.ToInt32(payload, 0);
            size = BitConverter.ToInt32(payload, 4);
            return true;
        }

        public byte[] ReadData(int addr, int len)
        {
            return Frame(FRAME_STANDARD_CMD.READ_CMD, I32(addr), I32(len));
        }

        public bool ReadData_Check(byte[] rxd, out int len, out byte[] data)
        {
            len = 0;
            data = null;
            byte[] payload = Payload(rxd, FRAME_TYPE.STANDARD, (int)FRAME_STANDARD_RSP.READ_CMD_RSP, 4);
            if (payload == null) return false;
            len = BitConverter.ToInt32(payload, 0);
            data = payload.Skip(4).ToArray();
            // len and data are already set even when the counts disagree, so a false return still
            // leaves the partial data in the out values.
            return data.Length == len;
        }

        public byte[] CloseJTAGSWD()
        {
            return Frame(FRAME_STANDARD_CMD.CLOSE_JTAG_SWD_PORT_CMD);
        }

        public bool CloseJTAGSWD_Check(byte[] rxd, out int status)
        {
            return Status(rxd, FRAME_STANDARD_CMD.CLOSE_JTAG_SWD_PORT_CMD, out status);
        }

        public byte[] SetReadPro()
        {
            return Frame(FRAME_STANDARD_CMD.ENABLE_ROP_CMD);
        }

        public bool SetReadPro_Check(byte[] rxd, out int status)
        {
            return Status(rxd, FRAME_STANDARD_CMD.ENABLE_ROP_CMD, out status);
        }

        public byte[] Reboot(int mode)
        {
            return Frame(FRAME_STANDARD_CMD.REBOOT_CMD, U8(mode));
        }

        public bool Reboot_Check(byte[] rxd, out int status)
        {
            return Status(rxd, FRAME_STANDARD_CMD.REBOOT_CMD, out status);
        }

        /// <summary>
        /// CRC-16/CCITT: polynomial 0x1021, initial 0xFFFF, no reflection, no final XOR; the chip's
        /// ReadCRC16 computes the same over the flash.
        /// </summary>
        public ushort CRC16_CCITT(byte[] buf)
        {
            // An empty buffer returns this initial 0xFFFF unchanged.
            ushort crc = 0xFFFF;
            foreach (byte b in buf)
            {
                // Each byte enters the top 8 bits and is shifted out most significant bit first.
                // When the bit leaving is 1, the polynomial is XORed in, and the ushort casts drop
                // the bit pushed past bit 15.
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
