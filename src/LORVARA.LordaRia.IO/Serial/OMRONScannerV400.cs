/*
 * Exposes a scanner driven by a native library through the ISerial2DScanner contract, passing
 * connection, sends and reads to exported functions that take an opaque handle. The constructor
 * creates the native instance with its port settings and registers a callback that turns reads the
 * scanner pushes on its own into DataReceived events. Blocking calls return text cut at the first
 * NUL with the end-of-transmission character removed; the Async variants just run them on the
 * thread pool. Dispose releases the native instance and zeroes the handle, and every later call
 * still passes that handle on.
 */
using LORVARA.LordaRia.Shared;
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORVARA.LordaRia.IO.Serial
{
    public sealed class OMRONScannerV400 : ISerial2DScanner
    {
        /// <summary>
        /// Handle of the unmanaged scanner instance
        /// </summary>
        private IntPtr scanner;

        /// <summary>
        /// Port settings cross as plain numbers: the Parity and StopBits enum values are cast to
        /// byte. Strings use CharSet.Auto marshaling, so the native side must expect the matching
        /// character width.
        /// </summary>
        [DllImport("LORVARA.LordaRia.Native.IO.Serial.dll", EntryPoint = "CreateOMRONScannerV400", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr CreateOMRONScannerV400(
            string portName,
            uint baudRate,
            byte parity,
            byte dataBits,
            byte stopBits,
            string eot);

        [DllImport("LORVARA.LordaRia.Native.IO.Serial.dll", EntryPoint = "DisposeOMRONScannerV400", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern void DisposeScanner(IntPtr scanner);

        /// <summary>
        /// Signature of the native read callback: a pointer to the received characters and their
        /// count.
        /// </summary>
        private delegate void NewReceivedDataDelegate(IntPtr newValue, int length);
        /// <summary>
        /// Kept in a field for the object's lifetime so the garbage collector doesn't collect the
        /// delegate while native code still holds the callback pointer.
        /// </summary>
        private readonly NewReceivedDataDelegate NewReceivedDataDelegateRef;

        [DllImport("LORVARA.LordaRia.Native.IO.Serial.dll", EntryPoint = "SetOMRONScannerV400InstanceReadCallback", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern void SetScannerInstanceReadCallback(IntPtr scanner, NewReceivedDataDelegate NewReadValueCallback);

        [DllImport("LORVARA.LordaRia.Native.IO.Serial.dll", EntryPoint = "ConnectOMRONScannerV400Instance", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ConnectScanner(IntPtr scanner);

        [DllImport("LORVARA.LordaRia.Native.IO.Serial.dll", EntryPoint = "DisconnectOMRONScannerV400Instance", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool DisconnectScanner(IntPtr scanner);

        [DllImport("LORVARA.LordaRia.Native.IO.Serial.dll", EntryPoint = "OMRONScannerV400InstanceSendData", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ScannerSendData(IntPtr scanner,
            string data);

        /// <summary>
        /// The caller supplies the response buffer and its length; the native side fills it and
        /// returns whether a reply arrived.
        /// </summary>
        [DllImport("LORVARA.LordaRia.Native.IO.Serial.dll", EntryPoint = "OMRONScannerV400InstanceSendDataWithResponse", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ScannerSendDataWithResponse(IntPtr scanner,
            string data,
            [In, Out] char[] response, int length);

        [DllImport("LORVARA.LordaRia.Native.IO.Serial.dll", EntryPoint = "OMRONScannerV400InstanceReadCode", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ScannerReadCode(IntPtr scanner,
            [In, Out] char[] response, int length);

        [DllImport("LORVARA.LordaRia.Native.IO.Serial.dll", EntryPoint = "OMRONScannerV400InstanceIsConnected", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ScannerIsConnected(IntPtr scanner);

        readonly AutoResetEvent DataReceivedAREvent = new AutoResetEvent(false);

        /// <summary>
        /// Settings reach the native instance only here, so later changes to DataBits or StopBits
        /// update the properties but not the native instance. The callback is registered right
        /// after the instance is created.
        /// </summary>
        public OMRONScannerV400(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, char endOfTransmission)
        {
            ExceptionHandler = exceptionHandler;
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            EndOfTransmissionC = endOfTransmission;

            scanner = CreateOMRONScannerV400(portName, (uint)baudRate, (byte)parity,
                (byte)dataBits, (byte)stopBits, EndOfTransmission);

            NewReceivedDataDelegateRef = new NewReceivedDataDelegate(OnNewReadReceived);
            SetScannerInstanceReadCallback(scanner, NewReceivedDataDelegateRef);
        }

        /// <summary>
        /// Releases the native instance and zeroes the handle, so any call after this passes
        /// IntPtr.Zero to the native functions.
        /// </summary>
        public void Dispose()
        {
            DisposeScanner(scanner);
            scanner = IntPtr.Zero;
        }



        public IExceptionHandler ExceptionHandler { get; }

        public string PortName { get; }

        public int BaudRate { get; }

        public Parity Parity { get; }

        public int DataBits { get; set; }

        public StopBits StopBits { get; set; }

        /// <summary>
        /// Fixed values reported to callers; none of them is passed to the native instance.
        /// </summary>
        public Handshake Handshake => Handshake.None;

        /// <summary>
        /// Single-character string form of the terminator, appended to sends and removed from
        /// replies.
        /// </summary>
        public string EndOfTransmission => new string(EndOfTransmissionC, 1);

        public char EndOfTransmissionC { get; }

        public int ReceiveTimeout => 2000;
        public int SendTimeout => 2000;


        public int ReceiveBufferSize => 1024;

        public int SendBufferSize => 1024;


        public string PartialTransmission => null;

        public bool IsReachable => IsConnected;


        public event EventHandler<NetworkDataEventArgs> DataReceived;
        public event EventHandler<NetworkDataEventArgs> DataSent;


        /// <summary>
        /// Asked of the native instance on every read, not cached.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return ScannerIsConnected(scanner);
            }
        }

        /// <summary>
        /// Raises PropertyChanged for IsConnected whether or not the connection succeeded, so
        /// bindings re-read the native state.
        /// </summary>
        public bool Connect()
        {
            var result = ConnectScanner(scanner);
            OnPropertyChanged("IsConnected");
            return result;
        }

        public Task<bool> ConnectAsync() => Task.Run(() => Connect());


        public bool Disconnect()
        {
            var result = DisconnectScanner(scanner);
            OnPropertyChanged("IsConnected");
            return result;
        }

        public Task<bool> DisconnectAsync() => Task.Run(() => Disconnect());


        /// <summary>
        /// Starts with an empty delegate, so OnPropertyChanged can invoke it without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        private void OnPropertyChanged(string property) => PropertyChanged(this, new PropertyChangedEventArgs(property));


        /// <summary>
        /// DataSent fires before the native send and whatever its outcome; its Message includes the
        /// terminator, while RawData holds only the ASCII bytes of the caller's text.
        /// </summary>
        public bool SendData(string data)
        {
            var sendString = data + EndOfTransmission;
            DataSent?.Invoke(this, new NetworkDataEventArgs()
            {
                Action = NetworkAction.Send,
                Message = sendString,
                RawData = Encoding.ASCII.GetBytes(data)
            });

            return ScannerSendData(scanner, data + EndOfTransmission);
        }

        /// <summary>
        /// Bytes are decoded as ASCII, so values above 127 don't survive the round trip.
        /// </summary>
        public bool SendData(byte[] data) => SendData(Encoding.ASCII.GetString(data));


        public NetworkDataEventArgs SendDataWithResponse(string data)
        {
            var sendString = data + EndOfTransmission;
            DataSent?.Invoke(this, new NetworkDataEventArgs()
            {
                Action = NetworkAction.Send,
                Message = sendString,
                RawData = Encoding.ASCII.GetBytes(data)
            });
            // This 2048-character buffer is separate from the reported ReceiveBufferSize. The
            // reply is read up to its first NUL and every terminator is removed, e.g. ABC followed
            // by the terminator and NULs becomes ABC; RawData is then re-encoded from that cleaned
            // text.
            char[] response = new char[2048];

            if (ScannerSendDataWithResponse(scanner, sendString, response, response.Length))
            {
                var result = new NetworkDataEventArgs()
                {
                    Action = NetworkAction.Receive,
                    Message = new String(response).Split('\0')[0].Replace(EndOfTransmission, "")
                };
                result.RawData = Encoding.ASCII.GetBytes(result.Message);
                return result;
            }
            else
                return null;
        }

        public Task<NetworkDataEventArgs> SendDataWithResponseAsync(string data) => Task.Run(() => SendDataWithResponse(data));

        public NetworkDataEventArgs SendDataWithResponse(byte[] data) => SendDataWithResponse(Encoding.ASCII.GetString(data));

        public Task<NetworkDataEventArgs> SendDataWithResponseAsync(byte[] data) => Task.Run(() => SendDataWithResponse(data));


        /// <summary>
        /// DataSent reports an "M\r" trigger to observers, but the native read call takes no
        /// command text. The code is cleaned the same way as a SendDataWithResponse reply, and null
        /// means the native read failed.
        /// </summary>
        public string ReadCode()
        {
            DataSent?.Invoke(this, new NetworkDataEventArgs()
            {
                Action = NetworkAction.Send,
                Message = "M\r",
                RawData = Encoding.ASCII.GetBytes("M\r")
            });
            char[] response = new char[2048];

            if (ScannerReadCode(scanner, response, response.Length))
            {
                return new String(response).Split('\0')[0].Replace(EndOfTransmission, "");
            }
            else
                return null;
        }

        public Task<string> ReadCodeAsync() => Task.Run(() => ReadCode());


        /// <summary>
        /// Called by the native library for reads it receives on its own. The pointer is read as
        /// length characters, terminators are removed and RawData is left null.
        /// </summary>
        private void OnNewReadReceived(IntPtr newValue, int length)
        {
            string opValue = Marshal.PtrToStringAuto(newValue, length);

            if (opValue != null)
            {
                var onlyOutput = opValue.Replace(EndOfTransmission, "");
                DataReceived?.Invoke(this, new NetworkDataEventArgs()
                {
                    Action = NetworkAction.Receive,
                    Message = onlyOutput,
                    RawData = null
                });
            }
        }
    }
}
