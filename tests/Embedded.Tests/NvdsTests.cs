using System;
using System.Linq;
using GalmeTec;
using WriteLineTest;
using Xunit;

namespace Embedded.Tests
{
    public class NvdsTests
    {
        [Fact]
        public void Conv_turns_each_type_of_entry_text_into_its_value()
        {
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 }, DataGridInfo.Conv(TYPE.BD_ADDR, "11:22:33:44:55:66"));
            Assert.Equal("Y1MO24", DataGridInfo.Conv(TYPE.STRING, "Y1MO24"));
            Assert.Equal(true, DataGridInfo.Conv(TYPE.BOOL, "True"));
            Assert.Equal(new byte[] { 0x34, 0x12 }, DataGridInfo.Conv(TYPE.UINT16, "0x1234"));
            Assert.Equal(BitConverter.GetBytes(1.5f), DataGridInfo.Conv(TYPE.FLOAT, "1.5"));
            Assert.Null(DataGridInfo.Conv(TYPE.INT32, "12ab"));
        }

        [Fact]
        public void Tag_records_lay_out_tag_length_and_value()
        {
            Assert.Equal(new byte[] { 2, 2, 0, (byte)'O', (byte)'K' }, FentaNixNVDS.GenTagNvds(2, DataGridInfo.Conv(TYPE.STRING, "OK")));
            Assert.Equal(new byte[] { 1, 0, 6, 0, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 },
                FentaNixNVDS.GenTagOld(1, DataGridInfo.Conv(TYPE.BD_ADDR, "112233445566")));
            Assert.Equal(new byte[] { 104, 1, 1, 0, 1 }, FentaNixNVDS.GenTagUser(104, 1, DataGridInfo.Conv(TYPE.BOOL, "true")));
        }

        [Fact]
        public void GenTagUser_gives_null_for_a_value_past_its_slot()
        {
            object value = DataGridInfo.Conv(TYPE.ARRAY, string.Concat(Enumerable.Repeat("AB", 253)));

            Assert.Null(FentaNixNVDS.GenTagUser(3, 1, value));
        }
    }
}
