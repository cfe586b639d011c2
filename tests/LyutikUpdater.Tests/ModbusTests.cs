using ZenvaLia.Modbus;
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
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, request);
            Assert.True(mb.checkResponse(request, (uint)request.Length));
            request[3] ^= 0x01;
            Assert.False(mb.checkResponse(request, (uint)request.Length));
        }
    }
}
