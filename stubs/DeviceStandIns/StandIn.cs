// Stand-in for a serial device: opens the device end of a virtual pair and answers each frame the driver sends.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace DeviceStandIns
{
    public abstract class StandIn : IDisposable
    {
        private readonly VirtualPair _pair;
        private readonly SerialPort _port;
        private readonly List<byte> _received = new List<byte>();
        private volatile bool _stopped;

        protected StandIn(string folder, string device)
        {
            _pair = new VirtualPair(folder, device);
            _port = new SerialPort(_pair.DeviceEnd);
            _port.DataReceived += Port_DataReceived;
            _port.Open();
        }

        /// <summary>
        /// The driver's end of the pair.
        /// </summary>
        public string PortName => _pair.DriverEnd;

        /// <summary>
        /// The length of the first whole frame in <paramref name="received"/>, or 0.
        /// </summary>
        protected abstract int FrameLength(List<byte> received);

        /// <summary>
        /// The answer to <paramref name="frame"/>, or null for none.
        /// </summary>
        protected abstract byte[] Answer(byte[] frame);

        protected static int TextFrameLength(List<byte> received) => received.IndexOf((byte)'\r') + 1;

        protected static byte[] Text(string text) => Encoding.ASCII.GetBytes(text);

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                byte[] buffer = new byte[_port.BytesToRead];
                _received.AddRange(buffer[.._port.Read(buffer, 0, buffer.Length)]);
                int length;
                while ((length = FrameLength(_received)) > 0)
                {
                    byte[] answer = Answer(_received.GetRange(0, length).ToArray());
                    _received.RemoveRange(0, length);
                    if (answer != null)
                        _port.Write(answer, 0, answer.Length);
                }
            }
            catch (Exception) when (_stopped)
            {
                // Stopped while answering.
            }
        }

        public void Dispose()
        {
            _stopped = true;
            _port.Dispose();
            _pair.Dispose();
        }
    }
}
