/*
 * Drives a serial link to a PLC by wrapping COMPort with fixed line settings and a framing rule:
 * every string or byte frame sent through SendData gets a two-hex-digit XOR checksum appended.
 * ReadDM, ReadDMs and WriteDM build text commands from a unit number and a hex DM address, send
 * them with SendDataWithResponseAsync, and for reads check and slice the reply into decimal
 * strings. Invalid arguments, short replies and exceptions all come back as null or false rather
 * than being thrown.
 */
using System;
using System.Globalization;
using LORVARA.LordaRia.Shared;
using System.Threading.Tasks;
using System.IO.Ports;

namespace LORVARA.LordaRia.IO.Serial
{
    /// <summary>
    /// Defaults are 9600 baud, 7 data bits, even parity, two stop bits, no handshake and a "*\r"
    /// EndOfTransmission; each constructor overload sets only the settings its arguments do not
    /// pass to the base.
    /// </summary>
    public class PLCCP1H : COMPort
    {
        /// <summary>
        /// Uses COM1 as the port, since no port name is given.
        /// </summary>
        public PLCCP1H(IExceptionHandler exceptionHandler) : base(exceptionHandler)
        {
            PortName = "COM1";
            BaudRate = 9600;
            DataBits = 7;
            StopBits = StopBits.Two;
            Parity = Parity.Even;
            Handshake = Handshake.None;

            // Every overload assigns this same terminator string, so it holds whichever
            // constructor is used.
            EndOfTransmission = "*\r";
        }

        public PLCCP1H(IExceptionHandler exceptionHandler, string portName) : base(exceptionHandler, portName)
        {
            BaudRate = 9600;
            DataBits = 7;
            StopBits = StopBits.Two;
            Parity = Parity.Even;
            Handshake = Handshake.None;

            EndOfTransmission = "*\r";
        }

        public PLCCP1H(IExceptionHandler exceptionHandler, string portName, int baudRate) : base(exceptionHandler, portName, baudRate)
        {
            DataBits = 7;
            StopBits = StopBits.Two;
            Parity = Parity.Even;
            Handshake = Handshake.None;

            EndOfTransmission = "*\r";
        }

        public PLCCP1H(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity) : base(exceptionHandler, portName, baudRate, parity)
        {
            DataBits = 7;
            StopBits = StopBits.Two;
            Handshake = Handshake.None;

            EndOfTransmission = "*\r";
        }

        public PLCCP1H(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits) : base(exceptionHandler, portName, baudRate, parity, dataBits)
        {
            StopBits = StopBits.Two;
            Handshake = Handshake.None;

            EndOfTransmission = "*\r";
        }

        public PLCCP1H(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : base(exceptionHandler, portName, baudRate, parity, dataBits, stopBits)
        {
            Handshake = Handshake.None;

            EndOfTransmission = "*\r";
        }

        public PLCCP1H(IExceptionHandler exceptionHandler, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake) : base(exceptionHandler, portName, baudRate, parity, dataBits, stopBits, handshake)
        {
            EndOfTransmission = "*\r";
        }

        /// <summary>
        /// Concatenate <paramref name="data"/> and FCS code then call <see cref="COMPort.SendData(string)"/>.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public override bool SendData(string data)
        {
            // The checksum covers only the caller's text, so callers pass the frame without it.
            string dataSend = data + FCSCheckSum(data);

            return base.SendData(dataSend);
        }

        /// <summary>
        /// Concatenate <paramref name="data"/> and FCS code then call <see cref="COMPort.SendData(byte[])"/>.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public override bool SendData(byte[] data)
        {
            // Same XOR sum as the string overload, returned as two ASCII hex characters appended
            // after the data bytes.
            byte[] fcsChecksum = FCSCheckSum(data);

            byte[] temp = new byte[data.Length + fcsChecksum.Length];
            data.CopyTo(temp, 0);
            fcsChecksum.CopyTo(temp, data.Length);

            return base.SendData(temp);
        }

        /// <summary>
        /// Send read DM command, similar to <see cref="COMPort.SendDataWithResponseAsync(string)"/>.
        /// </summary>
        /// <param name="unitNumber"></param>
        /// <param name="addressHEX"></param>
        /// <returns></returns>
        public async Task<string> ReadDM(byte unitNumber, string addressHEX)
        {
            try
            {
                // A zero-length or over-four-character address is rejected before any traffic is
                // sent.
                if (unitNumber > 255 || addressHEX is null || addressHEX.Length > 4 || addressHEX.Length == 0)
                    return null;

                // Left-pads the address to four characters, e.g. "1A" becomes "001A".
                while (addressHEX.Length < 4)
                    addressHEX = "0" + addressHEX;

                // Reads a count of one; unit 1 and address "64" give "@01RD00640001".
                string compiledMessage = "@" + unitNumber.ToString("00") + "RD" + addressHEX + "0001";

                // A null response object yields a null message, which the check below rejects.
                string rawResponse = (await SendDataWithResponseAsync(compiledMessage))?.Message;

                if (CheckRawResponseOK(rawResponse))
                    return SplitRawResponse(rawResponse, 1)[0];

                return null;
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);

                return null;
            }
        }

        /// <summary>
        /// Send read DMs command, similar to <see cref="COMPort.SendDataWithResponseAsync(string)"/>.
        /// </summary>
        /// <param name="unitNumber"></param>
        /// <param name="startAddressHEX"></param>
        /// <param name="numberOfDM"></param>
        /// <returns></returns>
        public async Task<string[]> ReadDMs(byte unitNumber, string startAddressHEX, ushort numberOfDM)
        {
            try
            {
                // A count of zero is rejected here, which SplitRawResponse would also turn into
                // null.
                if (unitNumber > 255 || startAddressHEX is null || startAddressHEX.Length > 4 || startAddressHEX.Length == 0 || numberOfDM == 0)
                    return null;

                while (startAddressHEX.Length < 4)
                    startAddressHEX = "0" + startAddressHEX;

                // The count is written as four decimal digits, e.g. 3 becomes "0003".
                string compiledMessage = "@" + unitNumber.ToString("00") + "RD" + startAddressHEX + numberOfDM.ToString("0000");

                string rawResponse = (await SendDataWithResponseAsync(compiledMessage))?.Message;

                // The split expects numberOfDM four-character groups; a reply holding fewer makes
                // the split return null.
                if (CheckRawResponseOK(rawResponse))
                    return SplitRawResponse(rawResponse, numberOfDM);

                return null;
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);

                return null;
            }
        }

        /// <summary>
        /// Send write DM command without verify, similar to <see cref="COMPort.SendDataWithResponseAsync(string)"/>.
        /// </summary>
        /// <param name="unitNumber"></param>
        /// <param name="addressHEX"></param>
        /// <param name="valueHEX"></param>
        /// <returns></returns>
        public async Task<bool> WriteDM(byte unitNumber, string addressHEX, string valueHEX)
        {
            try
            {
                // Address and value are each limited to one to four characters.
                if (unitNumber > 255 || addressHEX is null || addressHEX.Length > 4 || addressHEX.Length == 0 || valueHEX is null || valueHEX.Length > 4 || valueHEX.Length == 0)
                    return false;

                while (addressHEX.Length < 4)
                    addressHEX = "0" + addressHEX;

                while (valueHEX.Length < 4)
                    valueHEX = "0" + valueHEX;

                // Unit 0, address "10", value "FF" give "@00WD001000FF".
                string compiledMessage = "@" + unitNumber.ToString("00") + "WD" + addressHEX + valueHEX;

                // The reply is awaited but not inspected, so true means only that the exchange did
                // not throw.
                await SendDataWithResponseAsync(compiledMessage);

                return true;
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);

                return false;
            }
        }

        /// <summary>
        /// Calculate FCS checksum value and return to hex string format.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string FCSCheckSum(string data)
        {
            try
            {
                int calcSum = 0;

                // XORs every character code into one running value; "AB" gives 0x41 ^ 0x42 = 0x03.
                for (int i = 0; i <= data.Length - 1; i++)
                {
                    calcSum = data[i] ^ calcSum;
                }

                // Formats as uppercase hex with at least two digits, so 0x03 becomes "03" and an
                // empty string gives "00".
                string hexResult = calcSum.ToString("X2");
                if (hexResult.Length == 1) hexResult = "0" + hexResult;

                return hexResult;
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);

                return null;
            }
        }

        /// <summary>
        /// Calculate FCS checksum value and return to hex ASCII.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] FCSCheckSum(byte[] data)
        {
            try
            {
                int calcSum = 0;

                // Byte-wise XOR, so the sum stays within 0 to 255 and the result is always two
                // characters.
                for (int i = 0; i <= data.Length - 1; i++)
                {
                    calcSum = data[i] ^ calcSum;
                }

                string hexResult = calcSum.ToString("X2");
                if (hexResult.Length == 1) hexResult = "0" + hexResult;

                // Returns the hex text as ASCII bytes, e.g. a sum of 0x3A becomes the bytes for
                // '3' and 'A'.
                return System.Text.Encoding.ASCII.GetBytes(hexResult);
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);

                return null;
            }
        }

        /// <summary>
        /// Accepts any reply of twelve or more characters; the content itself is not checked here.
        /// </summary>
        private bool CheckRawResponseOK(string rawResponse)
        {
            if (!(rawResponse is null) && rawResponse.Length > 11)
                return true;
            return false;
        }

        private string[] SplitRawResponse(string rawResponse, ushort numberOfDM)
        {
            // Null input or a zero count yields null, while an empty reply yields an empty array.
            if (rawResponse is null || numberOfDM == 0)
                return null;

            if (rawResponse.Length == 0)
                return new string[0];

            try
            {
                // Skips the first seven characters of the reply, where the data words begin.
                string tempResponse = rawResponse.Substring(7);
                string[] output = new string[numberOfDM];

                for (int i = 0; i < numberOfDM; i++)
                {
                    // Parses each four-hex-digit group into a decimal string, so "00FF" becomes
                    // "255" and "0010" becomes "16".
                    output[i] = int.Parse(tempResponse.Substring(0, 4), NumberStyles.HexNumber).ToString();
                    // Drops the consumed group so the next iteration reads the following four
                    // characters.
                    tempResponse = tempResponse.Substring(4);
                }

                return output;
            }
            catch (Exception ex)
            {
                // A reply too short for the requested count, or with non-hex data, throws here; it
                // is written to the console and turned into a null result.
                Console.WriteLine(ex.ToString());

                return null;
            }
        }
    }
}
