using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DeviceStandIns;
using LORVARA.LordaRia.IO.Serial;
using Xunit;

namespace LORVARA.Tests
{
    public sealed class PLCCP1HTests : IDisposable
    {
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
        private readonly Cp1hStandIn _standIn;
        private readonly PLCCP1H _plc;

        public PLCCP1HTests()
        {
            _standIn = new Cp1hStandIn(_folder.FullName);
            _plc = new PLCCP1H(new RecordingExceptionHandler(), _standIn.PortName);
            Assert.True(_plc.Connect());
        }

        [Fact]
        public async Task WriteDM_ThenReadDM_AndReadDMs()
        {
            Assert.True(await _plc.WriteDM(0, "1A", "BEEF"));
            Assert.True(await _plc.WriteDM(0, "1B", "2"));

            // Data is passed as hex and read back as decimal: 0xBEEF is 48879, and "001A"
            // addresses the same word as "1A", with the unwritten word 1C reading "0".
            Assert.Equal("48879", await _plc.ReadDM(0, "1A"));
            Assert.Equal(new[] { "48879", "2", "0" }, await _plc.ReadDMs(0, "001A", 3));

            // 0x2B is 0x20 + 11, so this value must come back as the twelfth word read from "20".
            _standIn.Dm[0x2B] = 7;
            string[] twelveWords = await _plc.ReadDMs(0, "20", 12);
            Assert.Equal(12, twelveWords?.Length);
            Assert.Equal("7", twelveWords[11]);
        }

        [Fact]
        public async Task WrongAddress_GivesNullOrFalseWithoutSending()
        {
            var sent = new List<string>();
            _plc.DataSent += (sender, e) => sent.Add(e.Message);

            Assert.Null(await _plc.ReadDM(0, ""));
            Assert.Null(await _plc.ReadDMs(0, "10000", 2));
            Assert.False(await _plc.WriteDM(0, "12345", "1"));
            // Empty and five-character addresses are rejected before anything reaches DataSent.
            Assert.Empty(sent);
        }

        public void Dispose()
        {
            _plc.Dispose();
            _standIn.Dispose();
            _folder.Delete(true);
        }
    }
}
