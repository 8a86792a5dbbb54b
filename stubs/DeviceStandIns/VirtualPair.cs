// Stand-in for a serial cable: a socat pair of pseudo-terminals, <folder>/<device> for the driver
// and <folder>/<device>.device for the device.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DeviceStandIns
{
    public sealed class VirtualPair : IDisposable
    {
        private readonly Process _socat;

        public VirtualPair(string folder, string device)
        {
            DriverEnd = Path.Combine(folder, device);
            DeviceEnd = DriverEnd + ".device";
            DeleteLinks();
            // Unlike a cable, bytes pass whatever baud rate either end sets.
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={DriverEnd} pty,raw,echo=0,link={DeviceEnd}");
            while (!_socat.HasExited && !(File.Exists(DriverEnd) && File.Exists(DeviceEnd)))
                Thread.Sleep(10);
        }

        public string DriverEnd { get; }

        public string DeviceEnd { get; }

        public void Dispose()
        {
            if (!_socat.HasExited)
                _socat.Kill();
            _socat.WaitForExit();
            DeleteLinks();
        }

        private void DeleteLinks()
        {
            File.Delete(DriverEnd);
            File.Delete(DeviceEnd);
        }
    }
}
