using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Embedded.Tests
{
    /// <summary>
    /// A pseudo-terminal pair from socat with a DeviceStub stand-in on one end; Port is the other
    /// end, for the code under test.
    /// </summary>
    sealed class StandInPorts : IDisposable
    {
        readonly Process socat, stub;
        public readonly string Port;

        public StandInPorts(string stubArgs)
        {
            string dir = Directory.CreateTempSubdirectory("ports").FullName;
            Port = Path.Combine(dir, "app");
            string device = Path.Combine(dir, "device");
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={device}") { RedirectStandardError = true });
            // Polls at most 100 times, 20 ms apart, so about two seconds. If the links never
            // appear, the stub is still started.
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(device)); i++) Thread.Sleep(20);
            string dll = Path.Combine(AppContext.BaseDirectory, "DeviceStub.dll");
            // Every "PORT" in stubArgs is replaced with the device end's path. DeviceStub.dll is
            // expected next to the test assembly.
            stub = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {stubArgs.Replace("PORT", device)}") { RedirectStandardOutput = true });
            // Blocks until the stub writes its first line of output, so the constructor returns
            // only after the stub has started.
            stub.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            stub.Kill();
            socat.Kill();
            // Waiting starts only after both kills are sent, so the two processes end at the same
            // time rather than one after the other.
            stub.WaitForExit();
            socat.WaitForExit();
        }
    }
}
