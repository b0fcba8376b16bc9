using System.Threading.Tasks;
using AlnoVia;
using Xunit;

namespace AlnoVia.Tests
{
    public class ConnectionTests : ReaderTest
    {
        [Fact]
        public void BleReaderIsFoundConnectedAndAnswers()
        {
            ConnectBle();
            var version = new TaskCompletionSource<string>();
            delegates.whenReceivedFirmwareVersion = v => version.TrySetResult(v);

            Sdk.GetFirmwareVersion();
            Assert.Equal("~rv\r\n", reader.ReadFrame());
            reader.Send("~Rv00001.2.3\r\n");

            Assert.Equal("1.2.3", Result(version));
        }
    }
}
