using System.Collections.Generic;
using System.IO;
using GalmeTec;
using MiniExcelLibs;
using WriteLineTest;
using Xunit;

namespace Embedded.Tests
{
    public class MacSourceTests
    {
        [Fact]
        public void GetHeader_keeps_the_columns_with_name_tag_and_length()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            var rows = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { ["A"] = "NAME=Serial|LENGTH=8|TYPE=2", ["B"] = "NAME=MAC|TAG=1|LENGTH=6|TYPE=4" },
                new Dictionary<string, object> { ["A"] = "SN000001", ["B"] = "112233445566" },
            };
            MiniExcel.SaveAs(file, rows, printHeader: false);

            var header = Assert.Single(OMExcel.GetHeader(file));

            Assert.Equal(("MAC", 1, 6, ExcelHeader.TYPE.BD_ADDR, 1), (header.Name, header.Tag, header.Length, header.Type, header.No));
        }

        [Fact]
        public void ToValue_packs_six_bytes_most_significant_first_and_gives_0_otherwise()
        {
            Assert.Equal(0x112233445566UL, SystemBluetoothAddress.ToValue(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 }));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 }, SystemBluetoothAddress.ToBytes(0x112233445566UL));
            Assert.Equal(0UL, SystemBluetoothAddress.ToValue(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55 }));
        }
    }
}
