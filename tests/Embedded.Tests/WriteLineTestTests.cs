/*
 * Runs WorkOnBoards with no board attached, where every write fails at the port, and checks what
 * it builds or keeps before that failure. The first test feeds CheckRevData replies from ChipStub.
 * The second checks where config tags land in cfgData. The third checks that the static User-file
 * fields survive an OTP write. The last one round-trips AppSettings. The OTP test sets static
 * WorkOnBoards fields, which every instance in the process sees.
 */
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

            // With the second argument held at 12, the outcome depends only on how many bytes
            // arrived: 12 of the 13 gives WAIT, all 13 gives OK, and 14 gives FAIL.
            Assert.Equal(WorkOnBoards.REVSTA.WAIT, board.CheckRevData(reply.Take(12).ToArray(), 12));
            Assert.Equal(WorkOnBoards.REVSTA.OK, board.CheckRevData(reply, 12));
            Assert.Equal(WorkOnBoards.REVSTA.FAIL, board.CheckRevData(reply.Append((byte)0).ToArray(), 12));
        }

        [Fact]
        public void Command_line_tags_land_in_the_config_area_the_board_writes()
        {
            var board = new WorkOnBoards { IsNewCfgFormat = true };
            board.confList.Add(new ConfigInfo(1, TYPE.BD_ADDR, DataGridInfo.Conv(TYPE.BD_ADDR, "112233445566")));
            board.nvdsList.Add(new ConfigInfo(104, TYPE.BOOL, DataGridInfo.Conv(TYPE.BOOL, "True")));

            // No port is open, so the write stops after the image is built.
            Assert.False(board.WriteConfigFile_NVDS());
            // In the new format, tag 1 sits at offset 0x2100 as 1, then 6 and 0. These are
            // followed by the six bytes parsed from the hex "112233445566".
            Assert.Equal(new byte[] { 1, 6, 0, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 }, board.cfgData.Skip(0x2100).Take(9));
            // The NVDS bool tag 104 sits at offset 256 and ends in 1 for "True".
            Assert.Equal(new byte[] { 104, 1, 1, 0, 1 }, board.cfgData.Skip(256).Take(5));

            var oldBoard = new WorkOnBoards();
            oldBoard.confList.Add(new ConfigInfo(1, TYPE.BD_ADDR, new byte[] { 1, 2, 3, 4, 5, 6 }));
            Assert.False(oldBoard.WriteConfigFile_NVDS());
            // In the old format the entry starts at offset 4. The tag and the length take two
            // bytes each (1,0 and 6,0), followed by the raw bytes.
            Assert.Equal(new byte[] { 1, 0, 6, 0, 1, 2, 3, 4, 5, 6 }, oldBoard.cfgData.Skip(4).Take(10));

            // A .bin -cfgfile image is written as loaded.
            byte[] image = Enumerable.Repeat((byte)0x5A, 0x2000).ToArray();
            var binBoard = new WorkOnBoards { cfgFileName = "cfg.bin", cfgData = image };
            Assert.False(binBoard.WriteConfigFile_NVDS());
            // Assert.Same shows that a .bin image is neither rebuilt nor replaced by a new array.
            Assert.Same(image, binBoard.cfgData);
            Assert.All(binBoard.cfgData, b => Assert.Equal(0x5A, b));
        }

        [Fact]
        public void Writing_the_OTP_eFuse_file_leaves_the_User_file_loaded()
        {
            string otpFile = Path.GetTempFileName();
            File.WriteAllBytes(otpFile, new byte[64]);
            byte[] user = new byte[3000];
            // These fields are static, so they stand in for a User file already loaded before the
            // OTP write.
            WorkOnBoards.userFileName = "USER.bin";
            WorkOnBoards.userBuff = user;
            WorkOnBoards.OTPEfuseBuff = new byte[64];
            WorkOnBoards.OTPEfuseBuffLength = 64;

            // No port is open, so the write stops at its first chunk.
            Assert.False(new WorkOnBoards().WriteOTPEfuseFile(otpFile, 0x60000000));
            Assert.Equal("USER.bin", WorkOnBoards.userFileName);
            Assert.Same(user, WorkOnBoards.userBuff);
        }

        [Fact]
        public void AppSettings_reads_back_plain_and_des_files_and_null_for_an_unreadable_one()
        {
            // One row fills every field that the comparison further down reads back.
            var rows = new List<DataGridInfo> { new DataGridInfo { Section = 1, IsSelected = true, Tag = 104, Name = "Bond", Value = "True", Type = TYPE.BOOL } };
            string plain = Path.GetTempFileName(), des = Path.GetTempFileName(), bad = Path.GetTempFileName();
            File.WriteAllText(bad, "{ not json");

            // Passing false saves plain JSON. Leaving out the flag saves the DES-encoded form.
            Assert.True(AppSettings.Save(plain, rows, false));
            Assert.True(AppSettings.Save(des, rows));
            Assert.StartsWith("[{", File.ReadAllText(plain));
            Assert.DoesNotContain("Bond", File.ReadAllText(des));

            foreach (var back in new[] { AppSettings.Read<List<DataGridInfo>>(plain, false), AppSettings.Read<List<DataGridInfo>>(des) })
            {
                var row = Assert.Single(back);
                Assert.Equal((1, true, 104, "Bond", "True", TYPE.BOOL), (row.Section, row.IsSelected, row.Tag, row.Name, row.Value, row.Type));
            }
            // Malformed JSON yields null rather than an exception.
            Assert.Null(AppSettings.Read<List<DataGridInfo>>(bad, false));
        }
    }
}
