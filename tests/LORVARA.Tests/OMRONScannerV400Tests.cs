/*
 * Tests OMRONScannerV400 against a CodeReaderStandIn that answers each "M\r" trigger with the next
 * of three codes and then stays silent. The tests cover opening and closing the port, a port path
 * that does not exist, synchronous and asynchronous reads until the codes run out, and the raw
 * send calls with and without waiting for an answer. Each test gets a fresh folder,
 * CodeReaderStandIn and scanner.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using DeviceStandIns;
using LORVARA.LordaRia.IO.Serial;
using Xunit;

namespace LORVARA.Tests
{
    public sealed class OMRONScannerV400Tests : IDisposable
    {
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
        private readonly CodeReaderStandIn _reader;
        private readonly OMRONScannerV400 _scanner;

        public OMRONScannerV400Tests()
        {
            _reader = new CodeReaderStandIn(_folder.FullName, "v400", "M\r", new[] { "CODE-1", "CODE-2", "CODE-3" });
            // CodeReaderStandIn answers only "M\r", so the driver's frames must end with "\r".
            _scanner = new OMRONScannerV400(new RecordingExceptionHandler(), _reader.PortName, 115200, Parity.None, 8, StopBits.One, '\r');
        }

        [Fact]
        public void Connect_IsConnected_Disconnect()
        {
            Assert.True(_scanner.Connect());
            Assert.True(_scanner.IsConnected);
            Assert.True(_scanner.Disconnect());
            Assert.False(_scanner.IsConnected);

            // No link exists at this path, so opening fails and Connect returns false instead of
            // throwing. The using declaration disposes the scanner when the method ends.
            using var missing = new OMRONScannerV400(new RecordingExceptionHandler(), Path.Combine(_folder.FullName, "missing"), 115200, Parity.None, 8, StopBits.One, '\r');
            Assert.False(missing.Connect());
            Assert.False(missing.IsConnected);
        }

        [Fact]
        public async Task ReadCode_ReturnsTheCodeInView_ThenNullAfterTheTimeout()
        {
            Assert.True(_scanner.Connect());

            // ReadCode and ReadCodeAsync both take the next code. The fourth read gets no answer
            // and returns null.
            Assert.Equal("CODE-1", _scanner.ReadCode());
            Assert.Equal("CODE-2", await _scanner.ReadCodeAsync());
            Assert.Equal("CODE-3", await _scanner.ReadCodeAsync());
            Assert.Null(await _scanner.ReadCodeAsync());
        }

        [Fact]
        public void SendDataWithResponse_ReturnsTheCode_AndSendDataHandsItToDataReceived()
        {
            var received = new BlockingCollection<string>();
            _scanner.DataReceived += (sender, e) => received.Add(e.Message);
            Assert.True(_scanner.Connect());

            // Message is the code without its "\r".
            Assert.Equal("CODE-1", _scanner.SendDataWithResponse("M").Message);
            // Returns once the frame is written, without waiting. The answer can only be seen
            // through DataReceived.
            Assert.True(_scanner.SendData("M"));

            Assert.True(received.TryTake(out string code, 2000));
            Assert.Equal("CODE-2", code);
        }

        public void Dispose()
        {
            _scanner.Dispose();
            _reader.Dispose();
            _folder.Delete(true);
        }
    }
}
