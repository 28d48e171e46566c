using WriteLineTest;
using Xunit;

namespace Embedded.Tests
{
    public class DongleBoardsTests
    {
        [Fact]
        public void The_calibration_sequence_runs_against_the_dongle_stand_in()
        {
            using var ports = new StandInPorts("dongle PORT --init 010203040506070809 --rssi -45 --param -3 --offset 60");
            var dongle = new DongleBoards();

            Assert.True(dongle.Open(ports.Port, 115200));
            Assert.True(dongle.Init(out byte[] init));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, init);
            Assert.True(dongle.ConnectDUT(new byte[10], out int sta));
            Assert.Equal(0, sta);
            Assert.True(dongle.GetRSSI(out sbyte rssi));
            Assert.Equal(-45, rssi);
            Assert.True(dongle.StartCalibration(out sbyte param, out short offset));
            Assert.Equal(-3, param);
            Assert.Equal(60, offset);
            Assert.True(dongle.Disconnect());
            Assert.True(dongle.Close());
        }

        [Fact]
        public void A_board_that_does_not_answer_gives_status_2()
        {
            using var ports = new StandInPorts("dongle PORT --connect 2");
            var dongle = new DongleBoards();
            dongle.Open(ports.Port, 115200);

            Assert.True(dongle.ConnectDUT(new byte[10], out int sta));
            Assert.Equal(2, sta);
            dongle.Close();
        }

        [Fact]
        public void A_reply_with_a_wrong_checksum_is_refused()
        {
            using var ports = new StandInPorts("dongle PORT --badsum");
            var dongle = new DongleBoards();
            dongle.Open(ports.Port, 115200);

            Assert.False(dongle.GetRSSI(out _));
            dongle.Close();
        }
    }
}
