using System;
using System.Threading.Tasks;
using LORVARA.LordaRia.Shared;

namespace LORVARA.LordaRia.IO.Serial
{
    /// <summary>
    /// A 2D code reader on a serial port.
    /// </summary>
    public interface ISerial2DScanner : IDisposable
    {
        bool IsConnected { get; }

        bool Connect();

        bool Disconnect();

        event EventHandler<NetworkDataEventArgs> DataReceived;

        Task<string> ReadCodeAsync();
    }
}
