using System.Collections.Generic;
using System.IO;
using System.Linq;
using BradeTor;
using DeviceStub;
using WriteLineTest;
using Xunit;

namespace Embedded.Tests
{
    public class WriteLineTestTests
    {
        [Fact]
        public void CheckRevData_waits_for_the_decoded_length_of_a_reply()
        {
            var board = new WorkOnBoards();
            var chip = new ChipStub(new string[0]);
            // The chip confirms 16 bytes written: the count 0x10 goes out doubled.
            byte[] reply = chip.Handle(board.omChip.WriteData(0x1000, 16, new byte[16]));
            Assert.Equal(13, reply.Length);

            Assert.Equal(WorkOnBoards.REVSTA.WAIT, board.CheckRevData(reply.Take(12).ToArray(), 12));
            Assert.Equal(WorkOnBoards.REVSTA.OK, board.CheckRevData(reply, 12));
            Assert.Equal(WorkOnBoards.REVSTA.FAIL, board.CheckRevData(reply.Append((byte)0).ToArray(), 12));
        }

        [Fact]
        public void AppSettings_reads_back_plain_and_des_files_and_null_for_an_unreadable_one()
        {
            var rows = new List<DataGridInfo> { new DataGridInfo { Section = 1, IsSelected = true, Tag = 104, Name = "Bond", Value = "True", Type = TYPE.BOOL } };
            string plain = Path.GetTempFileName(), des = Path.GetTempFileName(), bad = Path.GetTempFileName();
            File.WriteAllText(bad, "{ not json");

            Assert.True(AppSettings.Save(plain, rows, false));
            Assert.True(AppSettings.Save(des, rows));
            Assert.StartsWith("[{", File.ReadAllText(plain));
            Assert.DoesNotContain("Bond", File.ReadAllText(des));

            foreach (var back in new[] { AppSettings.Read<List<DataGridInfo>>(plain, false), AppSettings.Read<List<DataGridInfo>>(des) })
            {
                var row = Assert.Single(back);
                Assert.Equal((1, true, 104, "Bond", "True", TYPE.BOOL), (row.Section, row.IsSelected, row.Tag, row.Name, row.Value, row.Type));
            }
            Assert.Null(AppSettings.Read<List<DataGridInfo>>(bad, false));
        }
    }
}
