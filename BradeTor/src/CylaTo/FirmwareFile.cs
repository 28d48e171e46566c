/*
 * Loads firmware images from .bin or Intel HEX files into a flat byte array, and converts between
 * hex text and bytes. A shared file dialog, built once by the static constructor, is shown by Open
 * when the given path does not exist. ReadFile loads the same way without a dialog. For HEX files
 * both build the array from data records, fill gaps with 0xFF, and report the load base address
 * through baseaddr and the used path through filepath. HexStrToBytes decodes each record line, and
 * BytesToHexStr formats bytes as rows of text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace CylaTo
{
    public class FirmwareFile
    {
        /// <summary>
        /// Static and shared by every Open call, so the folder it last moved to carries over to
        /// later calls in the same process.
        /// </summary>
        static OpenFileDialog dlg;
        static FirmwareFile()
        {
            dlg = new OpenFileDialog();
            dlg.Filter = "Firmware Files|*.bin;*.hex";
            dlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// 创建文件
        /// </summary>
        public static void CreateFile(string filePath)
        {
            // GetDirectoryName gives null for a root path, and then nothing is created.
            string directoryName = Path.GetDirectoryName(filePath);
            if (directoryName == null)
            {
                return;
            }
            // A bare file name has an empty folder, which is the current one.
            if (directoryName.Length > 0 && !Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
            // An existing file is never overwritten; a new one is created with no content.
            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, null, Encoding.Default);
            }
        }

        /// <summary>
        /// 读取固件列表 BIN HEX格式 
        /// </summary>
        /// <param name="_file"></param>
        /// <param name="baseaddr"></param>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public static byte[] Open(string _file, ref uint baseaddr, ref string filepath)
        {
            // A missing path, an empty one included, brings up the dialog. Cancelling returns null
            // and leaves baseaddr and filepath as the caller passed them.
            if (!File.Exists(_file))
            {
                bool? result = dlg.ShowDialog();
                if (result != true) { return null; }
                _file = dlg.FileName;
                // The next dialog opens in the folder of the file just chosen.
                dlg.InitialDirectory = Path.GetDirectoryName(_file);
            }

            if (!File.Exists(_file)) { return null; }

            // baseaddr changes only on a HEX type 04 record, so for a .bin file it keeps the
            // caller's value.
            filepath = _file;

            //获取文件后缀 转小些
            string ext = Path.GetExtension(_file).ToLower();
            // The extension is lower-cased, so .BIN and .Hex also load, and any other extension
            // returns null. The .bin read sits outside the try, so its I/O errors reach the
            // caller.
            if (ext.Equals(".bin"))
            {
                return File.ReadAllBytes(_file);
            }
            else if (ext.Equals(".hex"))
            {
                try
                {
                    string[] strs = File.ReadAllLines(_file);
                    List<byte> hex = new List<byte>();
                    foreach (string str in strs)
                    {
                        // Parsing stops at the first line not starting with ':', an empty line too.
                        // Bytes gathered so far are still returned.
                        if (!str.StartsWith(":"))
                        {
                            break;
                        }

                        // Without the ':' the record decodes to count, address high, address low,
                        // type, count data bytes and a checksum.
                        byte[] data = HexStrToBytes(str.Remove(0, 1));
                        if (data == null || data.Length == 0)
                        {
                            break;
                        }

                        // Byte addition wraps modulo 256, and a valid record including its
                        // checksum sums to zero. Example: 00 00 00 01 FF gives 0x100, which wraps
                        // to 0.
                        byte _checksum = 0;
                        foreach (byte _s in data)
                        {
                            _checksum += _s;
                        }

                        // A bad checksum stops parsing, and the bytes gathered so far are
                        // returned.
                        if (_checksum != 0)
                        {
                            break;
                        }

                        int count = data[0];
                        // Big-endian 16-bit offset, e.g. bytes 12 34 give 0x1234.
                        UInt16 address = (UInt16)((data[1] << 8) | (data[2]));
                        // Only record types 00, 01 and 04 are acted on; other types are passed
                        // over.
                        if (data[3] == 0x01)// 结束标记 BYTE 1 
                        {
                            break;
                        }
                        else if (data[3] == 0x04)   //起始地址数值 BYTE 0x04
                        {
                            // A type 04 record sets only the upper 16 bits of baseaddr, e.g. 08 00
                            // gives 0x08000000. It does not offset later data, so only a record
                            // before any data sets baseaddr: the address where the buffer starts.
                            if (hex.Count == 0) baseaddr = (uint)((((uint)data[4]) << 24) | ((uint)(data[5]) << 16));
                        }
                        else if (data[3] == 0x00)
                        {

                            //补空 0xFF 填充 
                            int _count = address - hex.Count;
                            if (_count > 0)
                            {
                                for (int j = 0; j < _count; j++) { hex.Add(0xFF); }
                            }

                            //此地址的 
                            for (int j = 0; j < count; j++)
                            {
                                // A count larger than the bytes the record holds indexes past data
                                // and throws; the catch then shows the message and null is
                                // returned.
                                hex.Add(data[4 + j]); //合成 所有的 16进制数据
                            }
                        }
                    }

                    return hex.ToArray(); //转换数组
                }
                catch (Exception ex)
                {
                    // Any exception in HEX reading or parsing is shown in a message box and
                    // control falls through to return null.
                    MessageBox.Show(ex.Message);
                }

            }

            return null;
        }

        /// <summary>
        /// 读取固件列表 BIN HEX格式 不处理文件选择
        /// </summary>
        /// <param name="_file"></param>
        /// <param name="baseaddr"></param>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public static byte[] ReadFile(string _file, ref uint baseaddr, ref string filepath)
        {
            // Unlike Open, a missing file returns null without a dialog; the loading below matches
            // Open step for step.
            if (!File.Exists(_file))
            {
                return null;
            }

            filepath = _file;

            //获取文件后缀 转小些
            string ext = Path.GetExtension(_file).ToLower();
            if (ext.Equals(".bin"))
            {
                return File.ReadAllBytes(_file);
            }
            else if (ext.Equals(".hex"))
            {
                try
                {
                    string[] strs = File.ReadAllLines(_file);
                    List<byte> hex = new List<byte>();
                    foreach (string str in strs)
                    {
                        if (!str.StartsWith(":"))
                        {
                            break;
                        }

                        byte[] data = HexStrToBytes(str.Remove(0, 1));
                        if (data == null || data.Length == 0)
                        {
                            break;
                        }

                        byte _checksum = 0;
                        foreach (byte _s in data)
                        {
                            _checksum += _s;
                        }
                        if (_checksum != 0)
                        {
                            break;
                        }

                        int count = data[0];
                        UInt16 address = (UInt16)((data[1] << 8) | (data[2]));
                        if (data[3] == 0x01)// 结束标记 BYTE 1 
                        {
                            break;
                        }
                        else if (data[3] == 0x04)   //起始地址数值 BYTE 0x04
                        {
                            if (hex.Count == 0) baseaddr = (uint)((((uint)data[4]) << 24) | ((uint)(data[5]) << 16));
                        }
                        else if (data[3] == 0x00)
                        {
                            //补空 0xFF 填充 
                            int _count = address - hex.Count;
                            if (_count > 0)
                            {
                                for (int j = 0; j < _count; j++) { hex.Add(0xFF); }
                            }

                            //此地址的 
                            for (int j = 0; j < count; j++)
                            {
                                hex.Add(data[4 + j]); //合成 所有的 16进制数据
                            }
                        }
                    }

                    return hex.ToArray(); //转换数组
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            }

            return null;
        }

        /// <summary>
        /// 16进制字符串 转16进制数组
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] HexStrToBytes(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return null;
            }
            // Separators are removed, so "0A-1B", "0A 1B" and "0A:1B" all decode to the two bytes
            // 0x0A and 0x1B.
            hex = hex.Replace(" ", "");
            hex = hex.Replace("-", "");
            hex = hex.Replace(":", "");
            hex = hex.Replace("\n", "");
            hex = hex.Replace("\r", "");
            // Integer division drops an odd trailing character: "ABC" gives the single byte 0xAB.
            int byteLength = hex.Length / 2;
            byte[] bytes = new byte[byteLength];
            for (int i = 0; i < byteLength; ++i)
            {
                string byteStr = hex.Substring(i * 2, 2);
                try
                {
                    bytes[i] = Convert.ToByte(byteStr, 16);
                }
                catch
                {
                    // A pair that is not hex becomes 0 instead of failing, so the result keeps its
                    // full length.
                    bytes[i] = 0;
                }
            }
            return bytes;
        }

        /// <summary>
        /// 从指定索引位置开始，将数据按照指定格式转换为字符串
        /// </summary>
        /// <param name="dat"></param>
        /// <param name="spc"></param>
        /// <param name="colsize"></param>
        /// <returns></returns>
        public static string BytesToHexStr(byte[] dat, string spc = " ", int colsize = 16)
        {
            // Null or empty input gives null, not an empty string.
            if (dat == null || dat.Length == 0) { return null; }

            if (colsize <= 0) { colsize = 1; }

            List<string> strs = new List<string>();

            for (int i = 0; i < dat.Length; i += colsize)
            {
                int len = colsize;
                // The last row takes whatever is left, so it may be shorter than colsize.
                if ((dat.Length - i) < colsize) { len = dat.Length - i; }
                byte[] _bytes = new byte[len];
                Array.Copy(dat, i, _bytes, 0, len);
                // BitConverter writes upper-case pairs joined by '-', and these are replaced by
                // spc. Example: {0x01,0x02,0x03} with colsize 2 gives "01 02\r\n03".
                string str = BitConverter.ToString(_bytes);
                str = str.Replace("-", spc);
                strs.Add(str);
            }

            return string.Join("\r\n", strs);
        }


    }
}
