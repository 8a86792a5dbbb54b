/*
 * Wraps a SerialPort as a text device that talks in frames ended by EndOfTransmission. Outgoing
 * data gets the terminator appended, is written, and is then reported through DataSent. Incoming
 * bytes arrive on the port's own event thread, collect in PartialTransmission, and are cut into
 * one DataReceived event per complete frame. SendDataWithResponseAsync joins the two: holding a
 * one-slot semaphore, it listens on DataReceived, sends, and takes the first frame that follows as
 * the answer. Errors in Connect, Disconnect, writing and receiving go to the injected
 * IExceptionHandler instead of being thrown, and show up as false or null results.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVARA.LordaRia.Shared;

namespace LORVARA.LordaRia.IO.Serial
{
    /// <summary>
    /// A device on a serial port: frames ended by <see cref="EndOfTransmission"/>, one request at a time.
    /// </summary>
    public class COMPort : IDisposable
    {
        /// <summary>
        /// Every catch block calls this directly, so it must not be null.
        /// </summary>
        protected readonly IExceptionHandler _exceptionHandler;
        /// <summary>
        /// With one slot, only one SendDataWithResponseAsync call listens for an answer at a time,
        /// so each answer is matched to the request sent just before it. Plain SendData does not
        /// take this lock.
        /// </summary>
        private readonly SemaphoreSlim _requestLock = new SemaphoreSlim(1, 1);

        public COMPort(IExceptionHandler exceptionHandler)
        {
            _exceptionHandler = exceptionHandler;
            // ReceiveTimeout reads this value, so requests wait 2000 ms for an answer unless it is
            // changed. The DataReceived handler is attached once here and runs on a thread that
            // SerialPort supplies, not on the caller's.
            Port = new SerialPort { ReadTimeout = 2000 };
            Port.DataReceived += SerialPort_DataReceived;
        }

        /// <summary>
        /// Each longer overload chains to the one before and sets one more port setting, all before
        /// Connect opens the port.
        /// </summary>
        public COMPort(IExceptionHandler exceptionHandler, string portName) : this(exceptionHandler)
        {
            PortName = portName;
        }

        public COMPort(IExceptionHandler exceptionHandler, string portName, int baudRate) : this(exceptionHandler, portName)
        {
            BaudRate = baudRate;
        }

        public COMPort(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity) : this(exceptionHandler, portName, baudRate)
        {
            Parity = parity;
        }

        public COMPort(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits) : this(exceptionHandler, portName, baudRate, parity)
        {
            DataBits = dataBits;
        }

        public COMPort(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : this(exceptionHandler, portName, baudRate, parity, dataBits)
        {
            StopBits = stopBits;
        }

        public COMPort(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake) : this(exceptionHandler, portName, baudRate, parity, dataBits, stopBits)
        {
            Handshake = handshake;
        }

        public SerialPort Port { get; }

        /// <summary>
        /// SerialPort throws InvalidOperationException if the name is set while the port is open.
        /// </summary>
        public string PortName { get => Port.PortName; set => Port.PortName = value; }

        public int BaudRate { get => Port.BaudRate; set => Port.BaudRate = value; }

        public Parity Parity { get => Port.Parity; set => Port.Parity = value; }

        public int DataBits { get => Port.DataBits; set => Port.DataBits = value; }

        public StopBits StopBits { get => Port.StopBits; set => Port.StopBits = value; }

        public Handshake Handshake { get => Port.Handshake; set => Port.Handshake = value; }

        /// <summary>
        /// Milliseconds to wait for an answer, also the port's read timeout.
        /// </summary>
        public int ReceiveTimeout { get => Port.ReadTimeout; set => Port.ReadTimeout = value; }

        /// <summary>
        /// The frame terminator.
        /// </summary>
        public virtual string EndOfTransmission { get; set; } = "\r";

        /// <summary>
        /// What has arrived of a frame not yet ended.
        /// </summary>
        public virtual string PartialTransmission { get; set; } = "";

        public bool IsConnected => Port.IsOpen;

        public event EventHandler<NetworkDataEventArgs> DataReceived;

        public event EventHandler<NetworkDataEventArgs> DataSent;

        public bool Connect()
        {
            try
            {
                Port.Open();
                return true;
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);
                return false;
            }
        }

        public bool Disconnect()
        {
            try
            {
                Port.Close();
                return true;
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);
                return false;
            }
        }

        /// <summary>
        /// Protected so that subclasses can raise the events with frames of their own.
        /// </summary>
        protected void InvokeDataReceived(NetworkDataEventArgs e) => DataReceived?.Invoke(this, e);

        protected void InvokeDataSent(NetworkDataEventArgs e) => DataSent?.Invoke(this, e);

        /// <summary>
        /// Write <paramref name="data"/> followed by <see cref="EndOfTransmission"/>.
        /// </summary>
        public virtual bool SendData(string data) => Write(Encoding.ASCII.GetBytes(data));

        /// <summary>
        /// Write <paramref name="data"/> followed by <see cref="EndOfTransmission"/>.
        /// </summary>
        public virtual bool SendData(byte[] data) => Write(data);

        private bool Write(byte[] data)
        {
            try
            {
                // Example: data "M" with terminator "\r" gives the two bytes 0x4D 0x0D. The
                // terminator is encoded as ASCII, as string data is, so any character above 127
                // becomes '?'.
                byte[] frame = new byte[data.Length + EndOfTransmission.Length];
                data.CopyTo(frame, 0);
                Encoding.ASCII.GetBytes(EndOfTransmission).CopyTo(frame, data.Length);
                Port.Write(frame, 0, frame.Length);
                // DataSent is raised only after the write returns and carries the whole frame,
                // terminator included. An exception thrown by a DataSent handler is also caught
                // below, so SendData then returns false even though the frame went out.
                InvokeDataSent(new NetworkDataEventArgs { Action = NetworkAction.Send, Message = Encoding.ASCII.GetString(frame), RawData = frame });
                return true;
            }
            catch (Exception ex)
            {
                // On a closed port SerialPort.Write throws InvalidOperationException, which ends
                // up here as false.
                _exceptionHandler.Handle(ex);
                return false;
            }
        }

        /// <summary>
        /// Send <paramref name="data"/> and return the next frame received, or null when none comes within <see cref="ReceiveTimeout"/>.
        /// </summary>
        public Task<NetworkDataEventArgs> SendDataWithResponseAsync(string data) => RequestAsync(() => SendData(data));

        /// <summary>
        /// Send <paramref name="data"/> and return the next frame received, or null when none comes within <see cref="ReceiveTimeout"/>.
        /// </summary>
        public Task<NetworkDataEventArgs> SendDataWithResponseAsync(byte[] data) => RequestAsync(() => SendData(data));

        private async Task<NetworkDataEventArgs> RequestAsync(Func<bool> send)
        {
            // The lock is taken before the handler is added, so a second request is not listening
            // while the first waits and cannot take its answer. There is no timeout on this wait:
            // a request queues behind the one in flight for up to that request's full
            // ReceiveTimeout.
            await _requestLock.WaitAsync();
            // TrySetResult is called on the port's event thread, inside the frame loop.
            // RunContinuationsAsynchronously stops it from running this method's continuation
            // inline there, so the loop and later frames are not held up by the caller's code.
            var response = new TaskCompletionSource<NetworkDataEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<NetworkDataEventArgs> onResponse = (sender, e) => response.TrySetResult(e);
            // The handler is added before sending, so an answer that comes back at once is not
            // missed. Any frame counts, including one the device sends unasked. Only the first
            // frame sets the result; later ones still reach other subscribers.
            DataReceived += onResponse;
            try
            {
                // A failed send returns null at once, and the finally block still removes the
                // handler and releases the lock.
                if (!send())
                    return null;
                // A timer may fire a little early: wait until the whole ReceiveTimeout has passed.
                var watch = Stopwatch.StartNew();
                // Example with ReceiveTimeout 500: if the delay ends at 498 ms, the loop waits
                // again for the 2 ms left. ReceiveTimeout is read on each pass, so a change during
                // the wait takes effect. Each await resumes on the caller's synchronization
                // context when there is one.
                while (!response.Task.IsCompleted && watch.ElapsedMilliseconds < ReceiveTimeout)
                    await Task.WhenAny(response.Task, Task.Delay(ReceiveTimeout - (int)watch.ElapsedMilliseconds));
                // Result does not block here, because it is read only after the task has
                // completed.
                return response.Task.IsCompleted ? response.Task.Result : null;
            }
            finally
            {
                // The handler is removed before the lock is released, so the next request never
                // shares its frames.
                DataReceived -= onResponse;
                _requestLock.Release();
            }
        }

        protected virtual void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // ReadExisting returns whatever is buffered, decoded with the port's Encoding
                // (ASCII by default), and does not block.
                PartialTransmission += Port.ReadExisting();
                int end;
                // The ordinal search matches the terminator character by character. An empty
                // EndOfTransmission matches at 0 without shortening the buffer, so it must not be
                // empty. Example: "@00RD00" arrives, then "002A25*\r". The first part has no "\r"
                // and stays buffered. The second makes "@00RD00002A25*\r" with "\r" at index 14,
                // so one frame "@00RD00002A25*" is raised and the buffer is left empty.
                while ((end = PartialTransmission.IndexOf(EndOfTransmission, StringComparison.Ordinal)) >= 0)
                {
                    string message = PartialTransmission.Substring(0, end);
                    // The buffer is cut before the event is raised. If a handler throws, the
                    // frames still buffered wait for the next arrival to call this method.
                    PartialTransmission = PartialTransmission.Substring(end + EndOfTransmission.Length);
                    // Message leaves out the terminator. RawData is the message encoded again as
                    // ASCII, not the bytes exactly as they came from the port.
                    InvokeDataReceived(new NetworkDataEventArgs { Action = NetworkAction.Receive, Message = message, RawData = Encoding.ASCII.GetBytes(message) });
                }
            }
            catch (Exception ex)
            {
                // An exception from the port or from a DataReceived handler ends this pass.
                _exceptionHandler.Handle(ex);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing the SerialPort also closes it if it is open.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Port.Dispose();
        }
    }
}
