using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using BootloaderExample;
using ZenvaLia.Modbus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LyutikUpdater.Tests
{
    /// <summary>
    /// Задачи окна, вызовами в том же порядке, что в MainWindow
    /// </summary>
    public class JobTests
    {
        static SerialPort open(DevicePair pair)
        {
            SerialPort port = new SerialPort();
            Assert.True(ComPortHelper.open(pair.ProgramPort, port));
            return port;
        }

        // checkIsFirmware
        static byte[] readFirmwareRegisters(SerialPort port)
        {
            // Drops bytes left from earlier exchanges, such as prompts, so they are not read as
            // part of the Modbus answer.
            port.DiscardInBuffer();
            return new Modbus().SendRequestToPort(ref port, 1, MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64, null);
        }

        // конец goBootloaderMode: тот же порт открыт заново
        static void assertBootloaderAfterReopen(DevicePair pair, SerialPort port)
        {
            Assert.True(ComPortHelper.open(pair.ProgramPort, port));
            Assert.True(BootloaderHelper.checkIsBootloaderConsole(port));
            ComPortHelper.close(port);
        }

        [Fact]
        public void UpdateFirmwareSendsImageByXModem()
        {
            byte[] firmware = new byte[300];
            new Random(1).NextBytes(firmware);
            DevicePair pair = new DevicePair("update", "bootloader");
            try
            {
                // Runs the bootloader check on its own SerialPort and closes it before doWork
                // opens a fresh one.
                assertBootloaderAfterReopen(pair, new SerialPort());
                // doWork
                SerialPort port = open(pair);
                port.DiscardInBuffer();
                ComPortHelper.write(port, "\r");
                Assert.True(ComPortHelper.read_from_serial_until_prompt(port, '$', 0, 3000));
                ComPortHelper.write(port, "xmodem\r");
                int progress = 0;
                Assert.True(XModem.xmodem_send(port, firmware, 3000, null, ref progress, 1));
                ComPortHelper.close(port);
            }
            finally
            {
                pair.Dispose();
            }
            Assert.Equal(firmware.Concat(Enumerable.Repeat((byte)XModem.ASCII.EOF, 84)), pair.Device.Image);
        }

        [Fact]
        public void FirmwareRebootsIntoBootloaderOverModbusAndConsole()
        {
            using (DevicePair pair = new DevicePair("modbus", "modbus"))
            {
                SerialPort port = open(pair);
                Assert.NotNull(readFirmwareRegisters(port));
                // firmware2bootloader
                port.DiscardInBuffer();
                byte[] request = new Modbus().GenerateRequest(1, MB_Functions.MB_USER_FUNCTION_65, 3, 0, null);
                ComPortHelper.write(port, request, request.Length);
                // No reply arrives, so this read only waits for up to 1000 ms before the port is
                // closed.
                ComPortHelper.read(port, new byte[8], 8, 1000);
                ComPortHelper.close(port);
                assertBootloaderAfterReopen(pair, port);
            }
            using (DevicePair pair = new DevicePair("console", "console"))
            {
                SerialPort port = open(pair);
                Assert.Null(readFirmwareRegisters(port));
                Assert.True(BootloaderHelper.checkIsFirmwareConsole(port));
                BootloaderHelper.rebootFirmware2bootloaderConsole(port);
                ComPortHelper.close(port);
                assertBootloaderAfterReopen(pair, port);
            }
        }

        [Fact]
        public void SerialNumberIsWrittenOnlyPastBootloaderSignature()
        {
            using (DevicePair pair = new DevicePair("serial", "bootloader"))
            {
                SerialPort port = BootloaderHelper.findAndOpenBootloaderConsole(pair.ProgramPort);
                Assert.True(BootloaderHelper.getInfo(port, out string uid, out string serial, out DateTime date));
                Assert.Equal("", serial);
                Assert.Equal(BootloaderResult.ERR_BL_INVALID_SIGN, BootloaderHelper.writeSerialNum(port, 1, DateTime.Now));
                ComPortHelper.close(port);
            }
            // Reuses the name "serial"; the first pair is already disposed and DevicePair deletes
            // the old links.
            using (DevicePair pair = new DevicePair("serial", "bootloader", 1234))
            {
                SerialPort port = BootloaderHelper.findAndOpenBootloaderConsole(pair.ProgramPort);
                Assert.True(BootloaderHelper.getInfo(port, out string uid, out string serial, out DateTime date));
                Assert.Equal("1234", serial);
                // Compared to the minute only, because info prints the date as yyyy-MM-dd HH:mm
                // and the seconds are lost.
                Assert.Equal(pair.Device.ProductionDate.ToString("yyyy-MM-dd HH:mm"), date.ToString("yyyy-MM-dd HH:mm"));
                Assert.Equal(BootloaderResult.ERR_BL_ALREADY_HAS_SERIAL_NUM, BootloaderHelper.writeSerialNum(port, 1, DateTime.Now));
                ComPortHelper.close(port);
            }
        }

        [Fact]
        public void BootloaderHelpersRefuseFirmwareConsole()
        {
            using (DevicePair pair = new DevicePair("refuse", "console"))
            {
                Assert.Null(BootloaderHelper.findAndOpenBootloaderConsole(pair.ProgramPort));
                SerialPort port = open(pair);
                Assert.Equal(BootloaderResult.ERR_BL_NOT_RESPOND, BootloaderHelper.writeSerialNum(port, 1, DateTime.Now));
                ComPortHelper.close(port);
            }
        }

        [Fact]
        public void UidReadsFromInfoAndFromDevInfo()
        {
            using (DevicePair pair = new DevicePair("uid", "bootloader"))
            {
                SerialPort port = BootloaderHelper.findAndOpenBootloaderConsole(pair.ProgramPort);
                // info prints the UID as lowercase hex bytes separated by spaces; bytes AB 01 give
                // "ab 01".
                Assert.Equal(BitConverter.ToString(pair.Device.Uid).Replace('-', ' ').ToLowerInvariant(), BootloaderHelper.getUid(port));
                // Device info carries the 12 raw UID bytes at offset 16 of its 384 bytes.
                Assert.Equal(pair.Device.Uid, BootloaderHelper.getUidFromDevInfo(port));
                ComPortHelper.close(port);
            }
        }

        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so the stubs folder is
        /// found two levels up from the test folder whatever the run's working directory is.
        /// </summary>
        static string stubsDirectory([CallerFilePath] string testFile = "")
        {
            return Path.Combine(Path.GetDirectoryName(testFile), "..", "..", "stubs");
        }

        [Fact]
        public void WriteBootloaderSucceedsOnlyForExistingFile()
        {
            string bootloader = Path.GetTempFileName();
            File.WriteAllBytes(bootloader, new byte[] { 1, 2, 3 });
            string workingDirectory = Directory.GetCurrentDirectory();
            // writeBootloader runs with the stubs folder as current directory; the finally
            // restores it because the current directory is shared by the whole process.
            Directory.SetCurrentDirectory(stubsDirectory());
            try
            {
                int counter = 0;
                Assert.True(BootloaderHelper.writeBootloader(bootloader, null, ref counter));
                Assert.False(BootloaderHelper.writeBootloader(bootloader + ".missing", null, ref counter));
            }
            finally
            {
                Directory.SetCurrentDirectory(workingDirectory);
                File.Delete(bootloader);
            }
        }
    }
}
