using System;

namespace LORVARA.LordaRia.Shared
{
    public enum NetworkAction
    {
        Send,
        Receive
    }

    /// <summary>
    /// A frame sent to or received from a device.
    /// </summary>
    public class NetworkDataEventArgs : EventArgs
    {
        public NetworkAction Action { get; set; }

        public string Message { get; set; }

        public byte[] RawData { get; set; }
    }
}
