/*
 * Models one byte cell of a memory view (address, value and two flags) and converts a byte array
 * to rows of cells and back. ToList numbers each byte from a base address and cuts the sequence
 * into fixed-width rows. ToBytes flattens those rows back in row order. GetBit and SetBit read or
 * change a single bit of a byte, with bit 0 as the least significant.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WriteLineTest {
    public class BinaryInfo : ViewModeBase {
        private int _Address;
        public int Address {
            get { return _Address; }
            // Each property setter goes through the base class SetValue with the property name,
            // rather than assigning the field directly.
            set { base.SetValue(ref _Address, value, nameof(Address)); }
        }
        private int _Value;
        public int Value {
            get { return _Value; }
            set { base.SetValue(ref _Value, value, nameof(Value)); }
        }
        private bool _IsChange;
        public bool IsChange {
            get { return _IsChange; }
            set { base.SetValue(ref _IsChange, value, nameof(IsChange)); }
        }
        private bool _IsDiff;
        public bool IsDiff {
            get { return _IsDiff; }
            set { base.SetValue(ref _IsDiff, value, nameof(IsDiff)); }
        }
        /// <summary>
        /// Splits buff into rows of colsize cells numbered from addroffset; 20 bytes at offset
        /// 0x100 with colsize 16 give rows 0x100..0x10F and 0x110..0x113. Returns null on empty
        /// input or colsize outside 1..128.
        /// </summary>
        public static List<List<BinaryInfo>> ToList(byte[] buff, int addroffset, int colsize = 16) {
            if (buff == null || buff.Length == 0 || colsize <= 0 || colsize > 128) return null;
            List<BinaryInfo> blist = new List<BinaryInfo>();
            List<List<BinaryInfo>> listall = new List<List<BinaryInfo>>();
            for (int i = 0; i < buff.Length; i++) {
                BinaryInfo info = new BinaryInfo {
                    Address = addroffset + i,
                    Value = buff[i]
                };
                // A new row starts whenever i is a multiple of colsize. The row being filled is
                // pushed first, except at i = 0, when blist is still the empty list created above.
                if (i % colsize == 0) {
                    if (i != 0) listall.Add(blist);
                    blist = new List<BinaryInfo>();
                }
                blist.Add(info);
            }
            // The last row, which can be shorter than colsize, is added after the loop. Because
            // buff is non-empty, it holds at least one cell.
            if (blist.Count > 0) {
                listall.Add(blist);
            }
            return listall;
        }
        public static byte[] ToBytes(List<List<BinaryInfo>> buffinfo) {
            // Rows are read in order and cells left to right, so for values 0..255 the result
            // matches the buffer given to ToList.
            if (buffinfo == null) return null;
            List<byte> list = new List<byte>();
            foreach (var lst in buffinfo) {
                foreach (var info in lst) {
                    // Only the low 8 bits are kept, so a Value edited to 0x1FF comes back as 0xFF.
                    list.Add((byte)(info.Value & 0xFF));
                }
            }
            return list.ToArray();
        }
        /// <summary>
        /// Returns 1 when bit index is set and 0 otherwise; an index outside 0..7 also gives 0. For
        /// example, GetBit(0x05, 2) tests mask 0x04 and returns 1.
        /// </summary>
        public static int GetBit(byte data, short index) {
            byte temp = 0x01;
            switch (index) {
                case 0: temp = 0x01; break;
                case 1: temp = 0x02; break;
                case 2: temp = 0x04; break;
                case 3: temp = 0x08; break;
                case 4: temp = 0x10; break;
                case 5: temp = 0x20; break;
                case 6: temp = 0x40; break;
                case 7: temp = 0x80; break;
                default: return 0;
            }
            return ((data & temp) == temp) ? 1 : 0;
        }

        /// <summary>
        /// A bitvalue of 1 ORs in the bit's mask, and any other bitvalue ANDs with the inverted
        /// mask. For example, SetBit(0x0F, 1, 0) gives 0x0F &amp; 0xFD = 0x0D.
        /// </summary>
        public byte SetBit(byte testb, int index, int bitvalue) {
            byte tempbit = testb;
            if (bitvalue == 1) {
                switch (index) {
                    case 0: return tempbit |= 0x01;
                    case 1: return tempbit |= 0x02;
                    case 2: return tempbit |= 0x04;
                    case 3: return tempbit |= 0x08;
                    case 4: return tempbit |= 0x10;
                    case 5: return tempbit |= 0x20;
                    case 6: return tempbit |= 0x40;
                    case 7: return tempbit |= 0x80;
                    default: break;
                }
            }
            else {
                switch (index) {
                    case 0: return tempbit &= 0xFE;
                    case 1: return tempbit &= 0xFD;
                    case 2: return tempbit &= 0xFB;
                    case 3: return tempbit &= 0xF7;
                    case 4: return tempbit &= 0xEF;
                    case 5: return tempbit &= 0xDF;
                    case 6: return tempbit &= 0xBF;
                    case 7: return tempbit &= 0x7F;
                    default: break;
                }
            }
            // Reached only when index is outside 0..7, so testb is returned unchanged.
            return tempbit;
        }
    }
}
