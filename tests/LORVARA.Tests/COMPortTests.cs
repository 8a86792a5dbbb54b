/*
 * Tests COMPort's framing, timeouts, error handling and request order through a PLCCP1H. The test
 * itself writes the PLC's answers at the device end of a socat pair. xUnit builds a new instance
 * for each test, so every test gets its own temporary folder, pair, device port and connected
 * driver, and Dispose removes them in reverse order.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using DeviceStandIns;
using LORVARA.LordaRia.IO.Serial;
using Xunit;

namespace LORVARA.Tests
{
    /// <summary>
    /// COMPort's rules through a PLCCP1H; the test plays the device at the other end of the pair.
    /// </summary>
    public sealed class COMPortTests : IDisposable
    {
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
        private readonly VirtualPair _pair;
        private readonly SerialPort _device;
        private readonly RecordingExceptionHandler _handler = new RecordingExceptionHandler();
        private readonly PLCCP1H _plc;

        public COMPortTests()
        {
            _pair = new VirtualPair(_folder.FullName, "cp1h");
            // A read times out after 5 s instead of hanging the test when the driver writes
            // nothing.
            _device = new SerialPort(_pair.DeviceEnd) { ReadTimeout = 5000 };
            _device.Open();
            _plc = new PLCCP1H(_handler, _pair.DriverEnd);
            Assert.True(_plc.Connect());
        }

        [Fact]
        public async Task ReadDM_SendsFrameWithFcs_AndTakesAnAnswerArrivingInTwoPieces()
        {
            Task<string> word = _plc.ReadDM(0, "10");

            // ReadTo strips the "\r". The FCS is the XOR of "@00RD00100001": @ ^ 0 ^ 0 ^ R ^ D
            // gives 0x56, and the six '0' and two '1' that follow cancel in pairs, which leaves
            // "56".
            Assert.Equal("@00RD0010000156*", _device.ReadTo("\r"));
            // The answer arrives in two writes 200 ms apart, so the driver must hold the first
            // part in PartialTransmission. The data word is 0x2A, which the test expects as "42".
            _device.Write("@00RD00");
            Thread.Sleep(200);
            _device.Write("002A25*\r");

            Assert.Equal("42", await word);
        }

        [Fact]
        public void TwoFramesInOneArrival_RaiseDataReceivedOncePerFrame()
        {
            var messages = new BlockingCollection<string>();
            _plc.DataReceived += (sender, e) => messages.Add(e.Message);

            // Two frames in one write. They need not be valid answers, because COMPort splits on
            // "\r" without checking them.
            _device.Write("@00RD0056*\r@00WD0053*\r");

            Assert.True(messages.TryTake(out string first, 2000));
            Assert.True(messages.TryTake(out string second, 2000));
            Assert.Equal(new[] { "@00RD0056", "@00WD0053" }, new[] { first, second });
            Assert.False(messages.TryTake(out _, 200));
        }

        [Fact]
        public async Task NoAnswer_GivesNullAfterReceiveTimeout()
        {
            _plc.ReceiveTimeout = 500;
            var watch = Stopwatch.StartNew();

            Assert.Null(await _plc.SendDataWithResponseAsync("@00RD00100001"));

            // The lower bound checks that the wait does not end before ReceiveTimeout; the upper
            // bound leaves room for a slow machine.
            Assert.InRange(watch.ElapsedMilliseconds, 500, 2000);
        }

        [Fact]
        public async Task ClosedPort_SendsNothing_AndHandsTheErrorToTheHandler()
        {
            // After this, Port.Write throws on the closed port, and COMPort hands the exception to
            // the handler.
            _plc.Disconnect();

            Assert.False(_plc.SendData("@00RD00100001"));
            Assert.Null(await _plc.SendDataWithResponseAsync("@00RD00100001"));
            Assert.NotEmpty(_handler.Exceptions);
        }

        [Fact]
        public async Task ReadDM_AnswerWithErrorEndCode_GivesNull()
        {
            Task<string> word = _plc.ReadDM(0, "10");
            _device.ReadTo("\r");

            // End code 13 in place of 00.
            _device.Write("@00RD1354*\r");

            Assert.Null(await word);
        }

        [Fact]
        public void TwoRequestsFromAUiThread_BothGetTheirAnswers()
        {
            var queue = new BlockingCollection<Action>();
            string[] words = null;
            var uiThread = new Thread(() =>
            {
                // From here on, awaits in the driver resume by posting to this thread's queue, as
                // they would on a UI thread.
                SynchronizationContext.SetSynchronizationContext(new QueueContext(queue));
                // Both requests start on this thread. The semaphore lets the second one send only
                // after the first has its answer.
                Task<string[]> both = Task.WhenAll(_plc.ReadDM(0, "10"), _plc.ReadDM(0, "11"));
                // Runs posted work until both reads finish, or stops after 5 s with nothing
                // posted.
                while (!both.IsCompleted && queue.TryTake(out Action work, 5000))
                    work();
                words = both.IsCompleted ? both.Result : null;
            }) { IsBackground = true };
            uiThread.Start();

            // The second request's frame is expected only after the first request has been
            // answered.
            Assert.Equal("@00RD0010000156*", _device.ReadTo("\r"));
            _device.Write("@00RD00002A25*\r");
            Assert.Equal("@00RD0011000157*", _device.ReadTo("\r"));
            _device.Write("@00RD00002B24*\r");

            Assert.True(uiThread.Join(5000));
            Assert.Equal(new[] { "42", "43" }, words);
        }

        /// <summary>
        /// A UI thread's context: continuations run one at a time on the thread that takes them from the queue.
        /// </summary>
        private sealed class QueueContext : SynchronizationContext
        {
            private readonly BlockingCollection<Action> _queue;

            public QueueContext(BlockingCollection<Action> queue) => _queue = queue;

            /// <summary>
            /// Only Post is overridden. Each callback waits in the queue until the loop above takes
            /// it.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));
        }

        public void Dispose()
        {
            // The driver is closed before the socat pair is removed from under it.
            _plc.Dispose();
            _device.Dispose();
            _pair.Dispose();
            _folder.Delete(true);
        }
    }
}
