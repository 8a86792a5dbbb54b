using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceStandIns;
using LORVARA.LordaRia.IO.Serial;
using Xunit;

namespace LORVARA.Tests
{
    public sealed class MagDrive1000Tests : IDisposable
    {
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
        private readonly MagDriveStandIn _unit;
        private readonly RecordingExceptionHandler _handler = new RecordingExceptionHandler();
        private readonly MagDrive1000 _magDrive;

        public MagDrive1000Tests()
        {
            _unit = new MagDriveStandIn(_folder.FullName);
            // The driver is not connected here, so a test can set Address before Connect.
            _magDrive = new MagDrive1000(_handler, _unit.PortName);
        }

        [Fact]
        public async Task SetPower_ReadsBackInWatts_AndAboveMaxPowerSendsNothing()
        {
            var sent = new List<byte[]>();
            _magDrive.DataSent += (sender, e) => sent.Add(e.RawData);
            Assert.True(_magDrive.Connect());

            // A RAM byte cannot hold 850, so the test expects the driver to scale watts on the way
            // out and back again.
            _magDrive.SetPower(850);
            Assert.Equal(850u, await _magDrive.GetRamPowerAsync());

            sent.Clear();
            _magDrive.SetPower(1330);
            // Nothing is written for a value above the limit, and the earlier 850 stays in place.
            Assert.Empty(sent);
            Assert.Equal(850u, await _magDrive.GetRamPowerAsync());
        }

        [Fact]
        public async Task SetPowerOff_GoesThroughTheSendQueue()
        {
            var sent = new BlockingCollection<byte[]>();
            Assert.True(_magDrive.Connect());
            // Set before subscribing, so only the off request is captured.
            _magDrive.SetPower(500);
            _magDrive.DataSent += (sender, e) => sent.Add(e.RawData);

            _magDrive.SetPowerOff();

            // Waits up to 2 s because the request may go out after SetPowerOff returns.
            Assert.True(sent.TryTake(out byte[] request, 2000));
            Assert.Equal(new byte[] { 128, 37, 0, 165 }, request);
            // MagDriveStandIn copies a write at position 37 into position 57, which this read
            // returns.
            Assert.Equal(0u, await _magDrive.GetRamPowerAsync());
        }

        [Fact]
        public async Task RamReadings_FromTheAddressedUnit_OneRequestAtATime()
        {
            _unit.Address = 5;
            _unit.Ram[35] = 25;
            _unit.Ram[43] = 71;
            _unit.Ram[59] = 123;
            _magDrive.Address = 5;
            Assert.True(_magDrive.Connect());

            // One request on the port at a time: each gets its own answer.
            Task<byte?> switchFrequency = _magDrive.GetRamSwitchFrequencyAsync();
            // Started on another thread while the first request may still be waiting. Each must
            // still get the value at its own position: 25 from 35 and 71 from 43.
            Task<byte?> temperature = Task.Run(() => _magDrive.GetRamTemperatureAsync());
            Assert.Equal((byte)25, await switchFrequency);
            Assert.Equal((byte)71, await temperature);
            // RAM 59 holds 123, which the test expects as 12.3.
            Assert.Equal(12.3f, await _magDrive.GetRamFilamentCurrentAsync());
            Assert.Equal((byte)5, await _magDrive.GetRamAddressAsync());
            Assert.Equal((byte)5, await _magDrive.GetEeAddressAsync());

            // Writes go to the addressed unit too: RAM write 128 + 5.
            var sent = new List<byte[]>();
            _magDrive.DataSent += (sender, e) => sent.Add(e.RawData);
            _magDrive.SetPower(850);
            await _magDrive.SetClearAlarmsAsync();
            // 197 is 192 + 5, an EEPROM write, so clearing alarms writes to EEPROM.
            Assert.Equal(new byte[] { 133, 197 }, sent.Select(request => request[0]));
        }

        [Fact]
        public async Task EepromSettings_ReadAndWritten()
        {
            _unit.Eeprom[24] = 3;
            _unit.Eeprom[25] = 90;
            _unit.Eeprom[27] = 4;
            _unit.Eeprom[46] = 15;
            _unit.Eeprom[59] = 60;
            Assert.True(_magDrive.Connect());

            Assert.Equal((byte)3, await _magDrive.GetEeAlarmsAsync());
            await _magDrive.SetClearAlarmsAsync();
            // Cleared alarms read back as 0 from EEPROM 24.
            Assert.Equal((byte)0, await _magDrive.GetEeAlarmsAsync());
            // Clearing restarts returns the new value and zeroes EEPROM 27 in MagDriveStandIn.
            Assert.Equal((byte)0, await _magDrive.SetClearRestartsAsync());
            Assert.Equal(0, _unit.Eeprom[27]);
            Assert.Equal((byte)90, await _magDrive.GetEeMaxTemperatureAsync());
            Assert.Equal((byte)15, await _magDrive.GetEePreheatTimeAsync());
            Assert.Equal((byte)60, await _magDrive.GetEeStartAnodeAsync());

            // 12.5 is written as 125, in tenths within one byte. Indexes 0 and 9 are accepted.
            Assert.Equal((byte)125, await _magDrive.SetFilamentCurrentPowerSettingAsync(0, 12.5));
            _magDrive.SetFilamentCurrentPowerSetting(9, 24.5);
            Assert.Equal((byte)125, await _magDrive.GetEeFilamentCurrentPowerSettingAsync(0));
            Assert.Equal((byte)245, await _magDrive.GetEeFilamentCurrentPowerSettingAsync(9));
            // Indexes 10 and -1 fall outside the accepted range and give null.
            Assert.Null(await _magDrive.GetEeFilamentCurrentPowerSettingAsync(10));
            Assert.Null(await _magDrive.SetFilamentCurrentPowerSettingAsync(-1, 12.5));
        }

        [Fact]
        public void Address_AboveSixtyThreeOrWhileOpen_Throws()
        {
            // 64 does not fit in the six bits beside the command bits 64 and 128 in the first
            // request byte.
            Assert.Throws<ArgumentOutOfRangeException>(() => _magDrive.Address = 64);
            Assert.True(_magDrive.Connect());
            // Changing the address while the port is open throws.
            Assert.Throws<InvalidOperationException>(() => _magDrive.Address = 1);
        }

        [Fact]
        public void AutoUpdate_ValuesArriveThroughDataReceivedOneAfterAnother()
        {
            var positions = new BlockingCollection<byte>();
            // By MagDriveStandIn's answer format, the first byte of each answer is the memory
            // position that was read.
            _magDrive.DataReceived += (sender, e) => positions.Add(e.RawData[0]);
            Assert.True(_magDrive.Connect());

            _magDrive.AutoUpdate = true;
            var received = new List<byte>();
            // Collects one cycle of 20 answers, waiting up to 2 s for each.
            while (received.Count < 20 && positions.TryTake(out byte position, 2000))
                received.Add(position);
            _magDrive.AutoUpdate = false;

            // Off means off: no requests left waiting to go out.
            Thread.Sleep(500);
            while (positions.TryTake(out _))
            {
            }
            Assert.False(positions.TryTake(out _, 300));

            // The exact order of memory positions the test expects for one cycle; 57 and 59 each
            // appear twice.
            byte[] cycle = { 8, 24, 25, 46, 59, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 35, 43, 57, 59, 71 };
            Assert.Equal(cycle, received);
        }

        [Fact]
        public void Dispose_WithAutoUpdateOn_StopsTheCycle()
        {
            // A short timeout, so an update that gets no answer after Dispose ends soon.
            _magDrive.ReceiveTimeout = 200;
            Assert.True(_magDrive.Connect());
            _magDrive.AutoUpdate = true;
            Thread.Sleep(200);

            _magDrive.Dispose();
            // One second for the cycle to wind down. Any exception counted after that would mean
            // the cycle kept running.
            Thread.Sleep(1000);
            int handled = _handler.Exceptions.Count;
            Thread.Sleep(300);

            Assert.Equal(handled, _handler.Exceptions.Count);
        }

        public void Dispose()
        {
            // AutoUpdate is turned off before Dispose so that no update runs on a closed port.
            // MagDriveStandIn goes last, after the driver no longer uses the pair.
            _magDrive.AutoUpdate = false;
            _magDrive.Dispose();
            _unit.Dispose();
            _folder.Delete(true);
        }
    }
}
