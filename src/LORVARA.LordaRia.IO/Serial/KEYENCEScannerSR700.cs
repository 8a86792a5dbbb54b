using System;
using System.Threading.Tasks;
using LORVARA.LordaRia.Shared;
using System.IO.Ports;

namespace LORVARA.LordaRia.IO.Serial
{
    /// <summary>
    /// Clase que encapsula las funcionalidades y conexión de un Scanner <see cref="COMPort"/>
    /// </summary>
    public sealed class KEYENCEScannerSR700 : COMPort, ISerial2DScanner
    {
        /// <summary>
        /// Caracter que representa el principio de la trama de datos
        /// </summary>
        public string STX { get; set; } = "\x02";

        /// <summary>
        /// Caracter que representa el final de la trama de datos
        /// </summary>
        public string ETX { get; set; } = "\x03";

        /// <summary>
        /// <see cref="COMPort.EndOfTransmission"/>
        /// </summary>
        public override string EndOfTransmission { get; set; } = "\r";

        /// <summary>
        /// <see cref="COMPort.COMPort(IExceptionHandler)"/>
        /// </summary>
        public KEYENCEScannerSR700(IExceptionHandler exceptionHandler) : base(exceptionHandler)
        {
            // Each constructor runs after the base constructor and then reassigns every port
            // setting, so the settings below replace any base defaults. Without arguments the
            // scanner uses COM1 at 115200 baud, even parity, 8 data bits, one stop bit and no
            // handshake.
            PortName = "COM1";
            BaudRate = 115200;
            Parity = Parity.Even;
            DataBits = 8;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
        }

        /// <summary>
        /// <see cref="COMPort.COMPort(IExceptionHandler, string)"/>
        /// </summary>
        public KEYENCEScannerSR700(IExceptionHandler exceptionHandler, string portName) : base(exceptionHandler, portName)
        {
            // Only the arguments given are kept; the other settings fall back to 115200 baud, 8E1
            // and no handshake.
            PortName = portName;
            BaudRate = 115200;
            Parity = Parity.Even;
            DataBits = 8;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
        }

        /// <summary>
        /// <see cref="COMPort.COMPort(IExceptionHandler, string, int)"/>
        /// </summary>
        public KEYENCEScannerSR700(IExceptionHandler exceptionHandler, string portName, int baudRate) : base(exceptionHandler, portName, baudRate)
        {
            PortName = portName;
            BaudRate = baudRate;
            Parity = Parity.Even;
            DataBits = 8;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
        }

        /// <summary>
        /// <see cref="COMPort.COMPort(IExceptionHandler, string, int, Parity)"/>
        /// </summary>
        public KEYENCEScannerSR700(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity) : base(exceptionHandler, portName, baudRate, parity)
        {
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = 8;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
        }

        /// <summary>
        /// <see cref="COMPort.COMPort(IExceptionHandler, string, int, Parity, int)"/>
        /// </summary>
        public KEYENCEScannerSR700(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits) : base(exceptionHandler, portName, baudRate, parity, dataBits)
        {
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
        }

        /// <summary>
        /// <see cref="COMPort.COMPort(IExceptionHandler, string, int, Parity, int, StopBits)"/>
        /// </summary>
        public KEYENCEScannerSR700(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : base(exceptionHandler, portName, baudRate, parity, dataBits, stopBits)
        {
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            Handshake = Handshake.None;
        }

        /// <summary>
        /// <see cref="COMPort.COMPort(IExceptionHandler, string, int, Parity, int, StopBits, Handshake)"/>
        /// </summary>
        public KEYENCEScannerSR700(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake) : base(exceptionHandler, portName, baudRate, parity, dataBits, stopBits, handshake)
        {
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            Handshake = handshake;
        }

        /// <summary>
        /// Dispara una lectura (LON) y devuelve el código leído; sin respuesta a tiempo envía LOFF y devuelve null
        /// </summary>
        public async Task<string> ReadCodeAsync()
        {
            try
            {
                // The whole round trip is timed in milliseconds and compared with ReceiveTimeout.
                // If it reached the limit, any late answer is dropped, LOFF is sent to stop the
                // reading, and null is returned.
                DateTime start = DateTime.Now;
                // The command is framed with the STX and ETX properties, so changing them changes
                // every frame sent.
                string command = STX + "LON" + ETX;
                // A null response gives a null Message here instead of throwing.
                string result = (await SendDataWithResponseAsync(command))?.Message;
                double time = DateTime.Now.Subtract(start).TotalMilliseconds;
                if (time >= ReceiveTimeout)
                {
                    SendData(STX + "LOFF" + ETX);
                    return null;
                }
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions go to the handler, so a null result means no answer, a timeout or an
                // error.
                _exceptionHandler.Handle(ex);
            }
            return null;
        }
    }
}
