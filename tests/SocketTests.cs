using IxviTra.Adapter.Scan.Interface;
using Xunit;

namespace IxviTra.Adapter.Scan.Interface.Tests
{
    public class SocketTests
    {
        [Fact]
        public void SocketClientInfoDefaultsMissingKeys()
        {
            Assert.Equal(60000, SocketClientInfo.ReviceTimeOut);
            Assert.Equal(5, SocketClientInfo.ErrorRepeatCount);
            Assert.Equal(5000, SocketClientInfo.ErrorSleepMSecodes);
        }
    }
}
