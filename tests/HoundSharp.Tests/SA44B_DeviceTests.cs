using Xunit;

namespace HoundSharp.Tests
{
    public class SA44B_DeviceTests
    {
        [Fact]
        public void Configure_RejectsDecimationAndClockOutOfRange()
        {
            Assert.Equal(200, SA44B_Device.SHAPI_Configure(0, 0, 1, 0, 0, 0));
            Assert.Equal(200, SA44B_Device.SHAPI_Configure(0, 0, 1, 17, 0, 0));
            Assert.Equal(200, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, -1));
            Assert.Equal(200, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 2));
        }
    }
}
