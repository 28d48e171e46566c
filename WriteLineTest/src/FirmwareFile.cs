/*
 * Loads a firmware image into a byte array, either raw from a .bin file or by decoding Intel HEX
 * records, and converts between hex text and bytes. Open asks for a file through a shared dialog
 * when the given path does not exist; ReadFile parses in the same way but never prompts. HEX lines
 * are turned into bytes by HexStrToBytes and checked, and their data is placed at the record
 * address in a growing list. The chosen path and any extended linear base address are passed back
 * through ref parameters. Any other extension gives null.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

namespace WriteLineTest {
    public class FirmwareFile {
        /// <summary>
        /// The dialog is static and shared by all calls, so the folder of the last chosen file
        /// becomes the starting folder for the next Open.
        /// </summary>
        static OpenFileDialog dlg = new OpenFileDialog {
            Filter = "Firmware Files|*.bin;*.hex",
            InitialDirectory = AppDomain.CurrentDomain.BaseDirectory
        };

        public static void CreateFile(string filePath) {
            string? fpath = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null for a root path. A bare file name gives an empty
            // string, so no directory is created for it.
            if (fpath == null) return;
            if (fpath.Length > 0 && !Directory.Exists(fpath)) {
                Directory.CreateDirectory(fpath);
            }
            if (File.Exists(filePath)) return;
            // Writing null content creates a zero-length file; an existing file is left untouched
            // by the check above.
            File.WriteAllText(filePath, null, Encoding.Default);
        }
        public static byte[] Open(string file, ref uint baseaddr, ref string filepath) {
            if (!File.Exists(file)) {
                if (dlg.ShowDialog() != true) return null;
                file = dlg.FileName;
                dlg.InitialDirectory = Path.GetDirectoryName(file);
            }
            if (!File.Exists(file)) return null;
            // filepath is assigned only once a file exists. baseaddr changes only if a type 04
            // record comes before any data.
            filepath = file;
            // The extension is lowercased, so ".BIN" and ".Hex" are also accepted.
            string ext = Path.GetExtension(file).ToLower();
            if (ext.Equals(".bin")) {
                return File.ReadAllBytes(file);
            }
            else if (ext.Equals(".hex")) {
                try {
                    string[] strlst = File.ReadAllLines(file);
                    List<byte> numlst = new List<byte>();
                    foreach (string linestr in strlst) {
                        // Parsing stops at the first line without a leading ':', including a blank
                        // line, and returns the bytes gathered so far.
                        if (!linestr.StartsWith(":")) break;
                        byte[] val = HexStrToBytes(linestr.Remove(0, 1)); //第一个是":" 故去掉
                        if (val == null || val.Length == 0) break;
                        byte sum = 0;
                        foreach (byte b in val) sum += b; //所有byte加起来为0为正常现象，取反+1就为校验值
                        // A failed checksum ends parsing and keeps the data read up to that point,
                        // instead of rejecting the file.
                        if (sum != 0) break;
                        // Record layout: val[0] is the data length, val[1..2] the big-endian
                        // address, val[3] the type and val[4..] the data. For example,
                        // ":0200100012 34A8" gives length 2, address 0x0010, type 0 and data 12
                        // 34; adding all six bytes gives 0x100, which is 0 as a byte.
                        int len = val[0];
                        ushort addr = (ushort)((val[1] << 8) | val[2]);
                        if (val[3] == 0x01) {  //文件结束
                            break;
                        }
                        else if (val[3] == 0x04) {  //Extended Linear Address
                            // The base address is only reported to the caller; data record
                            // addresses still index from the start of the returned array, so
                            // only a record before any data sets it.
                            if (numlst.Count == 0) baseaddr = (uint)(val[4] << 24 | val[5] << 16);
                        }
                        else if (val[3] == 0x00) {
                            // If a record's address lies beyond the current end, the gap is filled
                            // with 0xFF. For the example record on an empty list, that is 16 bytes
                            // of 0xFF followed by 12 34. An address at or below the current end
                            // adds no padding, and the data is simply appended.
                            int offset = addr - numlst.Count;//地址有可能进行了跳转
                            if (offset > 0) {
                                for (int i = 0; i < offset; i++) {
                                    numlst.Add(0xFF);
                                }
                            }

                            // An exception from reading the file or indexing val is caught below,
                            // shown in a message box, and the method returns null.
                            for (int i = 0; i < len; i++) {
                                numlst.Add(val[4 + i]);
                            }
                        }
                    }
                    return numlst.ToArray();
                }
                catch (Exception e) {
                    MessageBox.Show(e.Message);
                }
            }
            return null;
        }
        public static byte[] ReadFile(string file, ref uint baseaddr, ref string filepath) {
            if (!File.Exists(file)) return null;
            filepath = file;
            string ext = Path.GetExtension(file).ToLower();
            if (ext.Equals(".bin")) {
                return (File.ReadAllBytes(file));
                
            }
            else if (ext.Equals(".hex")) {
                try {
                    string[] strlst = File.ReadAllLines(file);
                    List<byte> numlst = new List<byte>();
                    foreach (string linestr in strlst) {
                        if (!linestr.StartsWith(":")) break;
                        byte[] val = HexStrToBytes(linestr.Remove(0, 1)); //第一个是":" 故去掉
                        if (val == null || val.Length == 0) break;
                        byte sum = 0;
                        foreach (byte b in val) sum += b; //所有byte加起来为0为正常现象，取反+1就为校验值
                        if (sum != 0) break;
                        int len = val[0];
                        ushort addr = (ushort)((val[1] << 8) | val[2]);
                        if (val[3] == 0x01) {  //文件结束
                            break;
                        }
                        else if (val[3] == 0x04) {  //Extended Linear Address
                            if (numlst.Count == 0) baseaddr = (uint)(val[4] << 24 | val[5] << 16);
                        }
                        else if (val[3] == 0x00) {
                            int offset = addr - numlst.Count;//地址有可能进行了跳转
                            if (offset > 0) {
                                for (int i = 0; i < offset; i++) {
                                    numlst.Add(0xFF);
                                }
                            }
                            for (int i = 0; i < len; i++) {
                                numlst.Add(val[4 + i]);
                            }
                        }
                    }
                    return numlst.ToArray();
                }
                catch (Exception e) {
                    MessageBox.Show(e.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Strips spaces, dashes, colons and line breaks, then reads two characters per byte. A
        /// trailing odd character is dropped and a pair that is not valid hex becomes 0, so "0A-FF"
        /// gives {0x0A, 0xFF} and "1G" gives {0}.
        /// </summary>
        public static byte[] HexStrToBytes(string hex) {
            if (string.IsNullOrEmpty(hex)) return null;
            hex = hex.Replace(" ", "");
            hex = hex.Replace("-", "");
            hex = hex.Replace(":", "");
            hex = hex.Replace("\n", "");
            hex = hex.Replace("\r", "");
            int len = hex.Length / 2;
            byte[] bytes = new byte[len];
            for (int i = 0; i < len; ++i) {
                string tempStr = hex.Substring(i * 2, 2);
                try {
                    bytes[i] = Convert.ToByte(tempStr, 16);
                }
                catch {
                    bytes[i] = 0;
                }
            }
            return bytes;
        }
        /// <summary>
        /// Produces one line per colsize bytes, joined with CRLF; 18 bytes with colsize 16 give a
        /// 16-byte line and a 2-byte line. A colsize of zero or less is treated as 1, and empty
        /// input gives null.
        /// </summary>
        public static string? BytesToHexStr(byte[] dat, string spc = " ", int colsize = 16) {
            if (dat == null || dat.Length == 0) return null;
            if (colsize <= 0) colsize = 1;
            List<string> lstline = new List<string>();
            for (int i = 0; i < dat.Length; i += colsize) {
                int len = colsize;
                if ((dat.Length - i) < colsize) {
                    len = dat.Length - i;
                }
                byte[] line = new byte[len];
                Array.Copy(dat, i, line, 0, len);
                // BitConverter writes upper-case pairs such as "0A-FF". The dashes are then
                // replaced with spc.
                string str = BitConverter.ToString(line);
                str = str.Replace("-", spc);
                lstline.Add(str);
            }
            return string.Join("\r\n", lstline);
        }
    }
}
