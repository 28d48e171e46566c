// Stand-in, not the real dongle: the frequency calibration dongle's side of DongleBoards' frames
// (request FF cmd len(2) payload sum, reply EE cmd status len(2) payload sum).
namespace DeviceStub
{
    public class DongleStub : Device
    {
        public DongleStub(string[] args)
        {
        }

        public override System.Collections.Generic.List<byte[]> Receive(byte[] data)
        {
            return new System.Collections.Generic.List<byte[]>();
        }
    }
}
