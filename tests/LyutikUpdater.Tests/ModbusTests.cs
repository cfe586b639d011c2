using System;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using BootloaderExample;
using ZenvaLia.Modbus;
using ZenvaLia.Utility;
using Xunit;

namespace LyutikUpdater.Tests
{
    public class ModbusTests
    {
        [Fact]
        public void ReadRequestCarriesModbusCrcThatCheckResponseVerifies()
        {
            Modbus mb = new Modbus();
            byte[] request = mb.GenerateRequest(1, MB_Functions.MB_READ_HOLDING_REGISTERS, 0, 1);
            // The last two bytes are the Modbus CRC16 of the first six, low byte first.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, request);
            Assert.True(mb.checkResponse(request, (uint)request.Length));
            // Flipping one bit of the register count must make the CRC check fail.
            request[3] ^= 0x01;
            Assert.False(mb.checkResponse(request, (uint)request.Length));
        }

        [Fact]
        public void WriteMultipleRegistersSendsByteCountAndTakesEightByteAnswer()
        {
            DevicePair pair = new DevicePair("write", null);
            SerialPort port = new SerialPort();
            SerialPort device = new SerialPort();
            try
            {
                Assert.True(ComPortHelper.open(pair.ProgramPort, port));
                Assert.True(ComPortHelper.open(pair.DevicePort, device));
                // 13 bytes: address, function, register address, count, byte count (7), then two
                // registers (4), then the CRC (2).
                byte[] request = new byte[13];
                Task slave = Task.Run(() =>
                {
                    ComPortHelper.read(device, request, request.Length, 2000);
                    // ответ на 0x10: адрес, функция, адрес регистра, количество, CRC
                    byte[] answer = request.Take(8).ToArray();
                    UInt16 crc = new Crc().crc16(answer, 6);
                    answer[6] = (byte)(crc & 0xFF);
                    answer[7] = (byte)(crc >> 8);
                    device.Write(answer, 0, answer.Length);
                });
                byte[] response = new Modbus().SendRequestToPort(ref port, 1,
                    MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x100, 2, new UInt16[] { 0x1234, 0x5678 });
                // Waits for the slave so the request buffer is full before it is checked.
                slave.Wait();
                // The byte count 0x04 is 2 registers × 2 bytes, and each register goes high byte
                // first.
                Assert.Equal(new byte[] { 0x01, 0x10, 0x01, 0x00, 0x00, 0x02, 0x04, 0x12, 0x34, 0x56, 0x78 }, request.Take(11));
                // Checks the CRC over all 13 received bytes.
                Assert.True(new Modbus().checkResponse(request, (uint)request.Length));
                Assert.NotNull(response);
            }
            finally
            {
                ComPortHelper.close(device);
                ComPortHelper.close(port);
                pair.Dispose();
            }
        }

        [Fact]
        public void LostPortDoesNotBlockLaterRequests()
        {
            DevicePair pair = new DevicePair("lost", null);
            SerialPort port = new SerialPort();
            Assert.True(ComPortHelper.open(pair.ProgramPort, port));
            // Killing socat removes the other end while the program port is still open.
            pair.Dispose();
            Modbus mb = new Modbus();
            Func<byte[]> request = () => mb.SendRequestToPort(ref port, 1, MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64, null);
            // The first request on the lost port is expected to throw.
            Assert.ThrowsAny<Exception>(request);
            // следующий запрос завершается (ответом или исключением), а не ждет освобождения порта
            Assert.Equal(0, Task.WaitAny(new Task[] { Task.Run(request) }, 2000));
        }
    }
}
