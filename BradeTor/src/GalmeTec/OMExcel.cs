/*
 * Reads the first row of a spreadsheet with MiniExcel and turns each header cell into a field
 * description. GetColumns opens the file for shared reading and returns the first row's cells by
 * column. GetHeader parses each cell's text as '|'-separated KEY=value pairs (NAME, TAG, LENGTH,
 * TYPE) into an ExcelHeader that records the cell's column position. It keeps only headers with a
 * name, a non-zero tag and a non-zero length.
 */
using MiniExcelLibs;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace GalmeTec
{
    public class OMExcel
    {
        //使用 MiniExcel 二次封装功能
        private static FileStream MiniExcel_OpenSharedRead(string path)
        {
            //多线程读取 excel
            return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        #region
        public static Dictionary<string, object> GetColumns(string file)
        {
            IDictionary<string, object> headerRow;
            using (var stream = MiniExcel_OpenSharedRead(file))
            {
                // Passing false for the header-row flag makes the first row come back as data,
                // starting at A1. FirstOrDefault reads only that row and gives null for an empty
                // sheet.
                headerRow = stream.Query(false, null, ExcelType.UNKNOWN, "A1").FirstOrDefault() as IDictionary<string, object>;
            }
            if (headerRow == null)
            {
                return null;
            }
            return headerRow.ToDictionary(x => x.Key, x => x.Value);
        }

        public static List<ExcelHeader> GetHeader(string file)
        {
            List<ExcelHeader> list = new List<ExcelHeader>();

            Dictionary<string, object> cols = GetColumns(file);
            if (cols == null || cols.Values.Count == 0)
            {
                return list;
            }

            // colindx moves on for every cell, blank ones included, so No is the zero-based
            // position of the cell in the row.
            int colindx = -1;
            foreach (var item in cols.Values)
            {
                colindx++;
                if (item == null || ((string)item).Replace(" ", "").Length == 0) { continue; }
                // Spaces are removed throughout, so "NAME = Id | TAG = 3" reads as NAME=Id and
                // TAG=3.
                string[] ss = ((string)item).Replace(" ", "").Split('|');
                ExcelHeader _ExcelHeader = new ExcelHeader();
                for (int ss_i = 0; ss_i < ss.Length; ss_i++)
                {
                    string[] pair = ss[ss_i].Split('=');
                    // A part without exactly one '=' or with an empty side is skipped.
                    if (pair.Length != 2 || pair[0] == null || pair[1] == null || pair[0].Length == 0 || pair[1].Length == 0) { continue; }
                    // Keys match in any case through ToUpper, and a repeated key overwrites the
                    // earlier value.
                    switch (pair[0].ToUpper())
                    {
                        case "NAME":  //字段名称
                            _ExcelHeader.Name = pair[1];
                            break;
                        case "TAG":   //tag 类型
                            // A non-numeric tag leaves Tag at 0, which later rejects the header.
                            if (!int.TryParse(pair[1], out int _tagid)) { break; }
                            _ExcelHeader.Tag = _tagid;
                            break;
                        case "LENGTH":  //字段长度
                            if (!int.TryParse(pair[1], out int _length)) { break; }
                            _ExcelHeader.Length = _length;
                            break;
                        case "TYPE":    //数据类型 基本属性 ，HEX字符数组 0~9数字 BOOLEAN
                            // If parsing fails, Type stays STRING; any parsed int is cast, even
                            // one that matches no enum member.
                            if (int.TryParse(pair[1], out int _type))
                            {
                                _ExcelHeader.Type = (ExcelHeader.TYPE)_type;
                            }
                            break;
                    }
                    // No is set only after a well-formed pair, so every header that passes the
                    // check below has its column.
                    _ExcelHeader.No = colindx;
                }
                //只要设置了 name tag length 都算字段有效
                if (_ExcelHeader.Name != string.Empty &&
                   _ExcelHeader.Tag != 0 &&
                   _ExcelHeader.Length != 0)
                {
                    // Example: "NAME=Mac|TAG=5|LENGTH=6|TYPE=4" in the third cell gives Name Mac,
                    // Tag 5, Length 6, Type BD_ADDR and No 2.
                    list.Add(_ExcelHeader);
                }
            }
            return list;
        }
        #endregion

    }

    public class ExcelHeader
    {
        public enum TYPE : int
        {
            NUMNER = 0,  //数值
            BOOLEAN = 1, //布尔
            STRING = 2,  //字符串
            ARRAY = 3,   //数组类型(16进制)
            BD_ADDR = 4, //蓝牙地址类型
        }
        public int Tag { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Length { get; set; }
        public TYPE Type { get; set; } = TYPE.STRING;
        /// <summary>
        /// Stays -1 when no well-formed pair was found in the cell.
        /// </summary>
        public int No { get; set; } = -1;

    }

}
