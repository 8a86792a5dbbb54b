/*
 * Tests KEYENCEScannerSR700 through ISerial2DScanner against a CodeReaderStandIn that holds one
 * code. The first read returns that code. The second read gets no answer within 500 ms and returns
 * null. The DataSent log must then show two LON triggers followed by one LOFF, each ending in
 * "\r".
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DeviceStandIns;
using LORVARA.LordaRia.IO.Serial;
using Xunit;

namespace LORVARA.Tests
{
    public sealed class KEYENCEScannerSR700Tests
    {
        [Fact]
        public async Task ReadCodeAsync_ReturnsTheCodeInView_ThenNullAfterReceiveTimeoutAndSendsLOFF()
        {
            DirectoryInfo folder = Directory.CreateTempSubdirectory();
            // The trigger must match the whole frame the driver writes, terminator included, or
            // CodeReaderStandIn never answers.
            using (var reader = new CodeReaderStandIn(folder.FullName, "sr700", "\x02LON\x03\r", new[] { "4901234567894" }))
            using (var scanner = new KEYENCEScannerSR700(new RecordingExceptionHandler(), reader.PortName) { ReceiveTimeout = 500 })
            {
                var sent = new List<string>();
                scanner.DataSent += (sender, e) => sent.Add(e.Message);
                ISerial2DScanner codeReader = scanner;
                Assert.True(codeReader.Connect());

                Assert.Equal("4901234567894", await codeReader.ReadCodeAsync());
                Assert.Null(await codeReader.ReadCodeAsync());

                Assert.Equal(new[] { "\x02LON\x03\r", "\x02LON\x03\r", "\x02LOFF\x03\r" }, sent);
            }
            folder.Delete(true);
        }
    }
}
