using System;
using System.Collections.Generic;
using System.Text;

namespace GalmeTec
{
    /// <summary>
    /// NVDS tag records of the chip's config area.
    /// New layout, group A: tag | len (u16) | value; old layout: tag | 0x00 | len (u16) | value;
    /// new layout, group B: tag | itemIndex | len (u16) | value, one 256-byte slot each.
    /// </summary>
    public static class FentaNixNVDS
    {
        private const int UserSlotSize = 256;

        /// <summary>
        /// Same rules as FirmwareFile.HexStrToBytes (WriteLineTest's, which touches no WPF type).
        /// </summary>
        public static byte[] HexStrToBytes(string hex)
        {
            return WriteLineTest.FirmwareFile.HexStrToBytes(hex);
        }

        /// <summary>
        /// The bytes of a value from DataGridInfo.Conv: byte[] as it is, string as UTF-8, bool as
        /// 1/0, byte or int as one byte.
        /// </summary>
        private static byte[] ValueBytes(object value)
        {
            switch (value)
            {
                case byte[] bytes:
                    return bytes;
                case string str:
                    return Encoding.UTF8.GetBytes(str);
                case bool b:
                    return new byte[] { (byte)(b ? 1 : 0) };
                case byte num:
                    return new byte[] { num };
                case int num:
                    return new byte[] { (byte)num };
            }
            return new byte[0];
        }

        private static List<byte> GenTag(byte[] head, object value)
        {
            byte[] data = ValueBytes(value);
            List<byte> buff = new List<byte>(head);
            buff.AddRange(BitConverter.GetBytes((ushort)data.Length));
            buff.AddRange(data);
            return buff;
        }

        public static List<byte> GenTagNvds(int tag, object value)
        {
            return GenTag(new byte[] { (byte)tag }, value);
        }

        public static List<byte> GenTagOld(int tag, object value)
        {
            return GenTag(new byte[] { (byte)tag, 0x00 }, value);
        }

        /// <summary>
        /// Null when the record does not fit its 256-byte slot.
        /// </summary>
        public static List<byte> GenTagUser(int tag, uint itemIndex, object value)
        {
            List<byte> buff = GenTag(new byte[] { (byte)tag, (byte)itemIndex }, value);
            return buff.Count > UserSlotSize ? null : buff;
        }
    }
}
