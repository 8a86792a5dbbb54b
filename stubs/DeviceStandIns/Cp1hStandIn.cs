// Stand-in for the OMRON CP1H PLC, Host Link unit 00: reads (RD) and writes (WD) its DM words.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DeviceStandIns
{
    public sealed class Cp1hStandIn : StandIn
    {
        public Cp1hStandIn(string folder) : base(folder, "cp1h")
        {
        }

        public ushort[] Dm { get; } = new ushort[0x10000];

        protected override int FrameLength(List<byte> received) => TextFrameLength(received);

        // @ + unit (2) + header (2) + text + FCS (2) + *\r
        protected override byte[] Answer(byte[] frame)
        {
            string request = Encoding.ASCII.GetString(frame);
            if (request.Length < 9 || request[0] != '@' || !request.EndsWith("*\r") || request.Substring(1, 2) != "00")
                return null;
            string header = request.Substring(3, 2);
            string text = request.Substring(5, request.Length - 9);
            if (Fcs(request.Substring(0, request.Length - 4)) != request.Substring(request.Length - 4, 2))
                return Text(Frame(header, "13"));
            // The real CP1H's Host Link RD and WD commands give the start word in decimal digits,
            // like the count. This stub reads it as hexadecimal, so "0010" means DM 16 here.
            int address = Hex(text, 0);
            // The word count comes in decimal digits.
            if (header == "RD" && text.Length == 8 && int.TryParse(text.Substring(4, 4), out int count))
                return Text(Frame(header, "00" + string.Concat(Enumerable.Range(address, count).Select(i => Dm[i & 0xFFFF].ToString("X4")))));
            if (header == "WD" && text.Length >= 8 && text.Length % 4 == 0)
            {
                for (int i = 4; i < text.Length; i += 4)
                    Dm[address++ & 0xFFFF] = (ushort)Hex(text, i);
                return Text(Frame(header, "00"));
            }
            return null;
        }

        private static string Frame(string header, string text)
        {
            string frame = "@00" + header + text;
            return frame + Fcs(frame) + "*\r";
        }

        private static string Fcs(string text) => text.Aggregate(0, (fcs, c) => fcs ^ c).ToString("X2");

        private static int Hex(string text, int start) => int.Parse(text.Substring(start, 4), NumberStyles.HexNumber);
    }
}
