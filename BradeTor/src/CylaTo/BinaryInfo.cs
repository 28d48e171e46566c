/*
 * Models one byte of a binary image as a bindable item holding its absolute address, its value and
 * change and difference flags, and converts between a byte array and a grid of such items. ToList
 * splits a buffer into rows of colsize items, each stamped with addroffset plus its index. ToBytes
 * walks the rows in order and rebuilds the bytes, so a grid built by ToList turns back into the
 * same buffer. GetBit and SetBit read and write a single bit of a byte by index, from 0 (lowest)
 * to 7. Every property setter goes through SetValue, so assigning an equal value raises no
 * PropertyChanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace CylaTo
{
    /// <summary>
    /// 二进制 每个字节信息
    /// </summary>
    public class BinaryInfo: ViewModeBase
    {
        /// <summary>
        /// 二进制中内存偏移
        /// </summary>
        private int _Address=0;
        public int Address
        {
            get { return _Address; }
            set { this.SetValue(ref _Address, value); }
        }

        /// <summary>
        /// 二进制中此二进制字节值
        /// </summary>
        private int _Value=0;
        public int Value
        {
            get { return _Value; }
            set { this.SetValue(ref _Value, value); }
        }

        /// <summary>
        /// 是否修改：
        /// 1）显示二进制信息时表示此数据修改过
        /// 2）二进值中表示此字节修改过
        /// </summary>
        private bool _IsChange = false;
        public bool IsChange
        {
            get { return _IsChange; }
            set { this.SetValue(ref _IsChange, value); }
        }
        /// <summary>
        /// 表示此数据与另外一个二进制中数据值不一样
        /// </summary>
        private bool _IsDiff = false;
        public bool IsDiff
        {
            get { return _IsDiff; }
            set { this.SetValue(ref _IsDiff, value); }
        }

        /// <summary>
        /// 将二制制bytes组转换成列表 偏移量是二进制绝对地址 如0x6000000
        /// </summary>
        /// <param name="buff"></param>
        /// <param name="addroffset"></param>
        /// <param name="colsize"></param>
        /// <returns></returns>
        public static List<List<BinaryInfo>> ToList(byte[] buff, int addroffset, int colsize = 16)
        {
            // colsize must be 1..128. Null or empty input gives null, not an empty list.
            if (buff == null || buff.Length == 0 || colsize <= 0 || colsize > 128) { return null; }

            //最终返回的 Info 列表
            List<List<BinaryInfo>> result = new List<List<BinaryInfo>>();

            //缓存 同一行的 Info
            List<BinaryInfo> same_line = new List<BinaryInfo>();

            for (int index = 0; index < buff.Length; index++)
            {
                // Example: with addroffset 0x8000000, the byte at index 0x11 gets Address
                // 0x8000011.
                BinaryInfo Info = new BinaryInfo() { Address = addroffset + index, Value = buff[index] };

                //除以 整到了换行
                if (index % colsize == 0) {
                    // The first row is started without storing the still-empty list, and each
                    // later boundary stores the finished row. Example: 20 bytes with colsize 16
                    // give rows of 16 and 4.
                    if (index != 0) { result.Add(same_line); }
                    
                    same_line = new List<BinaryInfo>();
                }

                //加入行
                same_line.Add(Info);
            }

            // The loop only stores a row when the next one starts, so the last row is added here;
            // for non-empty input it always holds at least one item.
            if (same_line.Count > 0) { result.Add(same_line); }
            
            return result;
        }

        /// <summary>
        /// 将列表转换成 二进制 类型
        /// </summary>
        /// <param name="buffinfo"></param>
        /// <returns></returns>
        public static byte[] ToBytes(List<List<BinaryInfo>> buffinfo)
        {
            if (buffinfo == null){ return null; }
            List<byte> ret = new List<byte>();
            foreach (List<BinaryInfo> row in buffinfo)
            {
                foreach (BinaryInfo item in row)
                {
                    // Value is an int that can hold anything, so only its low 8 bits are kept
                    // (0x1FF becomes 0xFF). IsChange and IsDiff are dropped, and rows may differ
                    // in length.
                    ret.Add((byte)(item.Value & 0xFF));
                }
            }

            return ret.ToArray();
        }

        /// <summary>
        /// 获取 data 的bit值
        /// </summary>
        /// <param name="data">byte值</param>
        /// <param name="index">0~7</param>
        /// <returns></returns>
        public static int GetBit(byte data,short index)
        {
            byte _bit = 0x01;
            // The index picks a single-bit mask; an index outside 0..7 returns 0, the same as a
            // clear bit.
            switch (index)
            {
                case 0: _bit = 0x01; break;
                case 1: _bit = 0x02; break;
                case 2: _bit = 0x04; break;
                case 3: _bit = 0x08; break;
                case 4: _bit = 0x10; break;
                case 5: _bit = 0x20; break;
                case 6: _bit = 0x40; break;
                case 7: _bit = 0x80; break;
                default: return 0;
            }

            // Example: data 0x05 with index 2 uses mask 0x04, and 0x05 & 0x04 equals the mask, so
            // the result is 1.
            return (data & _bit)!= _bit ? 0 : 1;
        }

        /// <summary>
        /// 修改 testb 的 index 位值
        /// </summary>
        /// <param name="testb"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public byte SetBit(byte testb,int index,int bitvalue)
        {
            byte _testb = testb;
            // Only 1 sets the bit; any other bitvalue, 0 or otherwise, clears it.
            if (bitvalue == 1)
            {
                switch (index)
                {
                    case 0: return _testb |= 0x01;
                    case 1: return _testb |= 0x02;
                    case 2: return _testb |= 0x04;
                    case 3: return _testb |= 0x08;
                    case 4: return _testb |= 0x10;
                    case 5: return _testb |= 0x20;
                    case 6: return _testb |= 0x40;
                    case 7: return _testb |= 0x80;
                    // An index outside 0..7 returns the byte unchanged.
                    default:return _testb;
                }
            }
            else
            { 
                switch (index)
                {
                    // Clearing ANDs with the inverted mask. Example: 0x0F with index 0 gives 0x0E.
                    case 0: return _testb &= 0xFE;
                    case 1: return _testb &= 0xFD;
                    case 2: return _testb &= 0xFB;
                    case 3: return _testb &= 0xF7;
                    case 4: return _testb &= 0xEF;
                    case 5: return _testb &= 0xDF;
                    case 6: return _testb &= 0xBF;
                    case 7: return _testb &= 0x7F;
                    default:return _testb ;
                }  
            }
        }
    }




}
