using System.IO;
using Xunit;

namespace Embedded.Tests
{
    public class FirmwareFileTests
    {
        static string TempFile(string ext, string text = null, byte[] data = null)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ext);
            if (text != null) File.WriteAllText(path, text);
            if (data != null) File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void ReadFile_hex_fills_address_gaps_and_reports_the_extended_base_of_its_start()
        {
            string hex = ":020000040800F2\n" +
                         ":0400000001020304F2\n" +
                         ":02000800AABB91\n" +
                         ":020000040801F1\n" +
                         ":01000000CC33\n" +
                         ":00000001FF\n";
            string path = TempFile(".hex", hex);
            uint baseaddr = 0;
            string name = string.Empty;

            byte[] data = WriteLineTest.FirmwareFile.ReadFile(path, ref baseaddr, ref name);

            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF, 0xFF, 0xFF, 0xFF, 0xAA, 0xBB, 0xCC }, data);
            Assert.Equal(0x08000000u, baseaddr);
            Assert.Equal(path, name);
        }

        [Fact]
        public void ReadFile_hex_stops_at_an_empty_line_with_the_data_read_so_far()
        {
            string path = TempFile(".hex", ":0400000001020304F2\n\n:02000800AABB91\n:00000001FF\n");
            uint baseaddr = 0;
            string name = string.Empty;

            Assert.Equal(new byte[] { 1, 2, 3, 4 }, WriteLineTest.FirmwareFile.ReadFile(path, ref baseaddr, ref name));
        }

        [Fact]
        public void ReadFile_bin_returns_the_bytes_and_a_missing_file_null()
        {
            byte[] image = { 0x10, 0x02, 0xFF, 0x00 };
            string path = TempFile(".bin", data: image);
            uint baseaddr = 0;
            string name = string.Empty;

            Assert.Equal(image, WriteLineTest.FirmwareFile.ReadFile(path, ref baseaddr, ref name));
            Assert.Null(WriteLineTest.FirmwareFile.ReadFile(path + ".missing.bin", ref baseaddr, ref name));
        }

        [Fact]
        public void CreateFile_makes_a_bare_file_name_in_the_current_folder()
        {
            string name = Path.GetRandomFileName() + ".log";
            try
            {
                WriteLineTest.FirmwareFile.CreateFile(name);
                Assert.True(File.Exists(name));
            }
            finally
            {
                File.Delete(name);
            }
        }
    }
}
