/*
 * Drives a device over a serial port with fixed four-byte requests and three-byte replies. In each
 * request the first byte is an operation base (RamRead, RamWrite, EeRead, EeWrite) plus the unit
 * address, the second names a memory position, the third carries a value and the fourth is a
 * checksum. Every public getter and setter goes through SendRequest, which sends the frame with
 * the base class's request/response call and accepts only a reply that echoes the memory position
 * and has a valid checksum. Each constructor starts a background thread. While AutoUpdate is set,
 * that thread keeps polling a fixed list of reads; between reads, and otherwise every 50 ms, it
 * runs the actions queued by SetPowerOff. Dispose clears the flag that ends that thread.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVARA.LordaRia.Shared;

namespace LORVARA.LordaRia.IO.Serial
{
    public class MagDrive1000 : COMPort
    {
        #region Variables

        /// <summary>
        /// Actions queued by SetPowerOff, run in order on the background thread by SendOperations;
        /// enqueue and dequeue happen under LockSendQueue.
        /// </summary>
        private Queue<Action> _SendQueue = new Queue<Action>();
        /// <summary>
        /// Readonly and returned by the overridden properties below, whose setters discard
        /// assignments; replies are instead cut into three-byte frames in SerialPort_DataReceived.
        /// </summary>
        private readonly string _PartialTransmission = "";
        private readonly string _EndOfTransmission = "";
        /// <summary>
        /// Unit address, kept within 0..63 by the Address setter.
        /// </summary>
        private byte _Address = 0x00;
        /// <summary>
        /// Keeps the loop in SendAndReceiveCycle running; Dispose sets it to false so the
        /// background thread ends.
        /// </summary>
        private bool SendAndReceive = true;
        private readonly object LockSendQueue = new object();

        /// <summary>
        /// Operation bases added to the address to form the first request byte; with addresses at
        /// most 63 they never overlap, e.g. EeWrite 192 plus address 5 gives 197.
        /// </summary>
        protected byte RamRead = 0;
        protected byte RamWrite = 128;
        protected byte EeRead = 64;
        protected byte EeWrite = 192;
        /// <summary>
        /// Memory positions sent as the second request byte; a valid reply echoes the position as
        /// its first byte.
        /// </summary>
        protected byte ReadRamSwitchFrequency = 35;
        protected byte ReadRamTemperature = 43;
        protected byte ReadRamPower = 57;
        protected byte ReadRamFilamentCurrent = 59;
        protected byte ReadRamAddress = 71;
        protected byte WriteRamPower = 37;
        protected byte EeAddress = 8;
        protected byte EeAlarms = 24;
        protected byte EeMaxTemperature = 25;
        protected byte EeRestarts = 27;
        protected byte EePreheatTime = 46;
        /// <summary>
        /// Ten positions, one for each range index 0..9 used by the filament-current getter and
        /// setter.
        /// </summary>
        protected byte[] EeFilamentCurrentPowerSetting = new byte[] { 48, 49, 50, 51, 52, 53, 54, 55, 56, 57 };
        protected byte EeStartAnode = 59;

        #endregion Variables

        #region Constructors & Destructor

        /// <summary>
        /// Every constructor starts the polling thread once the base constructor has run.
        /// </summary>
        public MagDrive1000(IExceptionHandler exceptionHandler) : base(exceptionHandler)
        {
            InitializePort();
        }

        public MagDrive1000(IExceptionHandler exceptionHandler, string portName) : base(exceptionHandler, portName)
        {
            InitializePort();
        }

        public MagDrive1000(IExceptionHandler exceptionHandler, string portName, int baudRate) : base(exceptionHandler, portName, baudRate)
        {
            InitializePort();
        }

        public MagDrive1000(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity) : base(exceptionHandler, portName, baudRate, parity)
        {
            InitializePort();
        }

        public MagDrive1000(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits) : base(exceptionHandler, portName, baudRate, parity, dataBits)
        {
            InitializePort();
        }

        public MagDrive1000(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : base(exceptionHandler, portName, baudRate, parity, dataBits, stopBits)
        {
            InitializePort();
        }

        public MagDrive1000(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake) : base(exceptionHandler, portName, baudRate, parity, dataBits, stopBits, handshake)
        {
            InitializePort();
        }


        /// <summary>
        /// Clears the loop flag before the base releases the port; the thread notices only at its
        /// next check of the flag, which can come after a read in progress finishes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            SendAndReceive = false;
            base.Dispose(disposing);
        }

        /// <summary>
        /// The thread is a background thread, so it does not keep the process alive; it runs
        /// SendAndReceiveCycle until SendAndReceive becomes false.
        /// </summary>
        private void InitializePort()
        {
            Thread bgCycle = new Thread(SendAndReceiveCycle)
            {
                IsBackground = true,
                Name = "MagDrive1000 SendAndReceiveCycle"
            };
            bgCycle.Start();
        }

        #endregion Constructors & Destructor

        #region Properties

        /// <summary>
        /// The setters are empty, so callers and base code cannot change the fixed values.
        /// </summary>
        public override string PartialTransmission { get { return _PartialTransmission; } set { } }

        public override string EndOfTransmission { get { return _EndOfTransmission; } set { } }

        /// <summary>
        /// When Broadcast is set, the getter reports 0 whatever address is stored, so every request
        /// frame then carries address 0.
        /// </summary>
        public byte Address
        {
            get => Broadcast ? (byte)0x00 : _Address;
            set
            {
                // The address can't change while the port is open. Values above 63 would spill
                // into the operation bits of the first request byte; e.g. RamRead plus 64 would
                // equal EeRead.
                if (Port != null && Port.IsOpen) throw new InvalidOperationException("The address of the MagDrive unit cannot be changed while the connection is open.");
                if (value > 63) throw new ArgumentOutOfRangeException(nameof(Address), "The address of the MagDrive must be between 0 and 63 included.");
                _Address = value;
            }
        }

        public bool Broadcast { get; set; } = false;

        public bool AutoUpdate { get; set; } = false;

        public double MaxPower { get; set; } = 1320;

        /// <summary>
        /// Passes straight through to the underlying port's control line, so Port must exist before
        /// use.
        /// </summary>
        public bool Rts
        {
            get => Port.RtsEnable;
            set => Port.RtsEnable = value;
        }

        public bool Dtr
        {
            get => Port.DtrEnable;
            set => Port.DtrEnable = value;
        }

        /// <summary>
        /// The lock guards only fetching or replacing the queue reference; callers that Enqueue,
        /// Peek or Dequeue take LockSendQueue themselves.
        /// </summary>
        private Queue<Action> SendQueue
        {
            get { lock (LockSendQueue) { return _SendQueue; } }
            set { lock (LockSendQueue) { _SendQueue = value; } }
        }

        #endregion Properties

        #region Methods

        #region Port Methods
        /// <summary>
        /// Reads at most three bytes per event, stopping early when ReadByte returns -1 or the time
        /// check expires; fewer than three bytes are dropped. Since the loop is capped at three
        /// bytes, the for loop raises DataReceived once, with the three raw bytes and their ASCII
        /// text, which SendRequest then checks. Exceptions go to the exception handler, and any
        /// bytes read so far are discarded.
        /// </summary>
        protected override void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                List<byte> readBytes = new List<byte>();
                DateTime start = DateTime.Now;
                int readByte = -1;
                while (readBytes.Count != 3 && (readByte = Port.ReadByte()) != -1 && DateTime.Now.Subtract(start).TotalMilliseconds / 1000 < ReceiveTimeout)
                {
                    readBytes.Add(Convert.ToByte(readByte));
                }
                if (readBytes.Count >= 3)
                {
                    for (int i = 0; readBytes.Count >= i + 3; i += 3)
                    {
                        byte[] readBuffer = { readBytes[i], readBytes[i + 1], readBytes[i + 2] };
                        string readString = Encoding.ASCII.GetString(readBuffer);

                        InvokeDataReceived(new NetworkDataEventArgs { Action = NetworkAction.Receive, Message = readString, RawData = readBuffer });
                    }
                }
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Accepts only the four-byte frames built by GetRequestArray; null or any other length
        /// returns false without writing. DataSent is raised only after the write succeeds.
        /// </summary>
        public override bool SendData(byte[] data)
        {
            if (data == null || data.Length != 4)
                return false;

            try
            {
                Port.Write(data, 0, data.Length);
                InvokeDataSent(new NetworkDataEventArgs() { Message = Encoding.ASCII.GetString(data), RawData = data, Action = NetworkAction.Send });
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Text sends always report failure; only byte frames are written.
        /// </summary>
        public override bool SendData(string data)
        {
            return false;
        }

        #endregion Port Methods

        #region Operating Methods

        /// <summary>
        /// Checksum of a reply's position and value bytes, e.g. position 24 and value 7 give 31.
        /// </summary>
        public static int GetCheckSum(byte b0, byte b1)
        {
            return (b0 + b1) % 256;
        }

        /// <summary>
        /// Checksum of a request: the sum of the three bytes modulo 256, e.g. 197 + 24 + 0 = 221.
        /// </summary>
        public static byte GetCheckSum(byte b0, byte b1, byte b2)
        {
            return Convert.ToByte((b0 + b1 + b2) % 256);
        }

        /// <summary>
        /// Doesn't send directly: the power-off is queued and runs at the background thread's next
        /// SendOperations call, so this returns before the device is addressed.
        /// </summary>
        public void SetPowerOff()
        {
            lock (LockSendQueue) { SendQueue.Enqueue(() => _SetPowerOff()); }
        }

        private void _SetPowerOff()
        {
            SetPower(0);
        }

        private async Task _SetPowerOffAsync()
        {
            await _SetPowerAsync(0);
        }

        /// <summary>
        /// Values outside 0..MaxPower are ignored without notice. Power is sent in units of ten,
        /// e.g. 1320 becomes byte 132; Convert.ToByte rounds, and a quotient above 255 throws and
        /// reaches the handler. The request runs on the thread pool and this call blocks until it
        /// completes; the reply value is discarded.
        /// </summary>
        public void SetPower(double power)
        {
            try
            {
                if (power < 0 || power > MaxPower)
                    return;
                byte bPower = Convert.ToByte(power / 10);
                Task.Run(() => SendRequest((byte)(RamWrite + Address), WriteRamPower, bPower)).Wait();
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);
            }
        }

        private async Task _SetPowerAsync(double power)
        {
            try
            {
                if (power >= 0 && power <= MaxPower)
                {
                    byte bPower = Convert.ToByte(power / 10);
                    await SendRequest((byte)(RamWrite + Address), WriteRamPower, bPower);
                }
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Writes 0 to the EeAlarms position and blocks until the request completes; the reply is
        /// not checked.
        /// </summary>
        public void SetClearAlarms()
        {
            Task.Run(() => SendRequest((byte)(EeWrite + Address), EeAlarms, 0x00)).Wait();
        }

        public async Task SetClearAlarmsAsync()
        {
            await SendRequest((byte)(EeWrite + Address), EeAlarms, 0x00);
        }

        public void SetClearRestarts()
        {
            Task.Run(() => SetClearRestartsAsync()).Wait();
        }

        public async Task<byte?> SetClearRestartsAsync()
        {
            return await SendRequest((byte)(EeWrite + Address), EeRestarts, 0x00);
        }

        public void SetFilamentCurrentPowerSetting(int range, double current)
        {
            Task.Run(() => SetFilamentCurrentPowerSettingAsync(range, current)).Wait();
        }

        /// <summary>
        /// Current is sent in tenths, e.g. 2.5 becomes 25. The range index isn't checked here: a
        /// value outside 0..9 throws inside the try, reaches the handler and yields null. The
        /// getter instead returns null without reporting anything.
        /// </summary>
        public async Task<byte?> SetFilamentCurrentPowerSettingAsync(int range, double current)
        {
            try
            {
                byte bCurrent = Convert.ToByte(current * 10);
                return await SendRequest((byte)(EeWrite + Address), EeFilamentCurrentPowerSetting[range], bCurrent);
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);
            }
            return null;
        }

        #endregion Operating Methods

        #region Get Methods

        public async Task<byte?> GetRamSwitchFrequencyAsync()
        {
            return await SendRequest((byte)(RamRead + Address), ReadRamSwitchFrequency, 0x00);
        }

        public async Task<byte?> GetRamTemperatureAsync()
        {
            return await SendRequest((byte)(RamRead + Address), ReadRamTemperature, 0x00);
        }

        /// <summary>
        /// The device reports power in units of ten, e.g. 132 becomes 1320; a rejected reply gives
        /// null.
        /// </summary>
        public async Task<uint?> GetRamPowerAsync()
        {
            byte? result = await SendRequest((byte)(RamRead + Address), ReadRamPower, 0x00);
            if (result.HasValue)
                return (uint)(result * 10);
            return null;
        }

        /// <summary>
        /// Reported in tenths, e.g. 25 becomes 2.5.
        /// </summary>
        public async Task<float?> GetRamFilamentCurrentAsync()
        {
            byte? result = await SendRequest((byte)(RamRead + Address), ReadRamFilamentCurrent, 0x00);
            if (result.HasValue)
                return result.Value / 10f;
            return null;
        }

        public async Task<byte?> GetRamAddressAsync()
        {
            return await SendRequest((byte)(RamRead + Address), ReadRamAddress, 0x00);
        }


        public async Task<byte?> GetEeAddressAsync()
        {
            return await SendRequest((byte)(EeRead + Address), EeAddress, 0x00);
        }

        public async Task<byte?> GetEeAlarmsAsync()
        {
            return await SendRequest((byte)(EeRead + Address), EeAlarms, 0x00);
        }

        public async Task<byte?> GetEeMaxTemperatureAsync()
        {
            return await SendRequest((byte)(EeRead + Address), EeMaxTemperature, 0x00);
        }

        public async Task<byte?> GetEePreheatTimeAsync()
        {
            return await SendRequest((byte)(EeRead + Address), EePreheatTime, 0x00);
        }

        public async Task<byte?> GetEeStartAnodeAsync()
        {
            return await SendRequest((byte)(EeRead + Address), EeStartAnode, 0x00);
        }

        /// <summary>
        /// Out-of-range indices return null without sending anything.
        /// </summary>
        public async Task<byte?> GetEeFilamentCurrentPowerSettingAsync(int range)
        {
            if (range < 0 || range >= EeFilamentCurrentPowerSetting.Length)
                return null;
            return await SendRequest((byte)(EeRead + Address), EeFilamentCurrentPowerSetting[range], 0x00);
        }

        #endregion Get Methods

        #region Utility Methods

        /// <summary>
        /// Builds the four-byte request: operation plus address, memory position, value, then the
        /// checksum of those three bytes.
        /// </summary>
        private byte[] GetRequestArray(byte b0, byte b1, byte b2)
        {
            byte[] result = new byte[4];
            result[0] = b0;
            result[1] = b1;
            result[2] = b2;
            result[3] = GetCheckSum(b0, b1, b2);

            return result;
        }

        /// <summary>
        /// Sends the frame and waits through the base class's request/response call. A reply counts
        /// only if it is exactly three bytes, echoes memPos and carries a matching checksum; its
        /// middle byte is then the result. Missing or malformed replies and any exception all give
        /// null, and exceptions here are not passed to the handler.
        /// </summary>
        private async Task<byte?> SendRequest(byte address, byte memPos, byte data)
        {
            try
            {
                var result = await SendDataWithResponseAsync(GetRequestArray(address, memPos, data));
                if (result == null)
                    return null;
                byte[] bResult = result.RawData;
                if (bResult != null && bResult.Length == 3 && bResult[0] == memPos && bResult[2] == GetCheckSum(bResult[0], bResult[1]))
                    return bResult[1];
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }

        #endregion Utility Methods

        #region Runtime Values Methods

        /// <summary>
        /// Twenty reads covering every listed memory position. Their results are discarded here, so
        /// observers see the values only through DataReceived.
        /// </summary>
        private void SendAndReceiveCycle()
        {
            List<Func<Task>> actions = new List<Func<Task>>
            {
                async () => await GetEeAddressAsync(),
                async () => await GetEeAlarmsAsync(),
                async () => await GetEeMaxTemperatureAsync(),
                async () => await GetEePreheatTimeAsync(),
                async () => await GetEeStartAnodeAsync(),
                async () => await GetEeFilamentCurrentPowerSettingAsync(0),
                async () => await GetEeFilamentCurrentPowerSettingAsync(1),
                async () => await GetEeFilamentCurrentPowerSettingAsync(2),
                async () => await GetEeFilamentCurrentPowerSettingAsync(3),
                async () => await GetEeFilamentCurrentPowerSettingAsync(4),
                async () => await GetEeFilamentCurrentPowerSettingAsync(5),
                async () => await GetEeFilamentCurrentPowerSettingAsync(6),
                async () => await GetEeFilamentCurrentPowerSettingAsync(7),
                async () => await GetEeFilamentCurrentPowerSettingAsync(8),
                async () => await GetEeFilamentCurrentPowerSettingAsync(9),
                async () => await GetRamSwitchFrequencyAsync(),
                async () => await GetRamTemperatureAsync(),
                async () => await GetRamPowerAsync(),
                async () => await GetRamFilamentCurrentAsync(),
                async () => await GetRamAddressAsync()
            };

            // With AutoUpdate on, the reads run one after another, each waited on synchronously,
            // and queued operations run between reads so they don't wait for a whole pass.
            // Clearing AutoUpdate or SendAndReceive stops the pass after the current read. With
            // AutoUpdate off, only the queue is drained, every 50 ms.
            while (SendAndReceive)
            {
                while (AutoUpdate && SendAndReceive)
                {
                    foreach (Func<Task> action in actions)
                    {
                        action().Wait();
                        if (!AutoUpdate || !SendAndReceive)
                            break;
                        SendOperations();
                    }
                }
                SendOperations();
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Runs queued actions in order. Each one stays at the head of the queue while it runs and
        /// is removed only after it returns. The lock is not held during the run, so other threads
        /// can keep enqueuing.
        /// </summary>
        private void SendOperations()
        {
            while (SendQueue.Count != 0)
            {
                Action operation;
                lock (LockSendQueue) { operation = SendQueue.Peek(); }
                operation();
                lock (LockSendQueue) { SendQueue.Dequeue(); }
            }
        }

        #endregion Runtime Values Methods

        #endregion Methods
    }
}
