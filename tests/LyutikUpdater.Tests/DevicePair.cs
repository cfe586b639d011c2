using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Stubs;

namespace LyutikUpdater.Tests
{
    /// <summary>
    /// Пара виртуальных портов socat: на одном конце стенд устройства (или сам тест, когда mode null), другой - для программы
    /// </summary>
    sealed class DevicePair : IDisposable
    {
        public readonly string ProgramPort;
        public readonly string DevicePort;
        public readonly LyutikDevice Device;
        readonly Process socat;
        readonly Thread thread;

        public DevicePair(string name, string mode, uint? serialNum = null)
        {
            ProgramPort = "/tmp/ttyLyutik-" + name;
            DevicePort = "/tmp/ttyDevice-" + name;
            // Links left by an earlier run are removed first, so the wait below sees only links
            // that this socat makes.
            File.Delete(ProgramPort);
            File.Delete(DevicePort);
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + ProgramPort + " pty,raw,echo=0,link=" + DevicePort);
            // Polls at most 50 times, 100 ms apart, so it waits about five seconds; if the links
            // are still missing, the constructor goes on and the later port opens fail.
            for (int i = 0; (i < 50) && !(File.Exists(ProgramPort) && File.Exists(DevicePort)); i++)
                Thread.Sleep(100);
            if (mode == null)
                return;
            Device = new LyutikDevice(DevicePort, mode, serialNum);
            thread = new Thread(Device.Run);
            thread.Start();
        }

        public void Dispose()
        {
            Device?.Stop();
            thread?.Join();
            socat.Kill();
            socat.WaitForExit();
        }
    }
}
