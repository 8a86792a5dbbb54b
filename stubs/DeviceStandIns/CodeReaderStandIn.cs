// Stand-in for a 2D code reader (KEYENCE SR-700, OMRON V400): each trigger reads the next code in view.
using System.Collections.Generic;
using System.Text;

namespace DeviceStandIns
{
    public sealed class CodeReaderStandIn : StandIn
    {
        private readonly string _trigger;
        private readonly Queue<string> _codes;

        public CodeReaderStandIn(string folder, string device, string trigger, IEnumerable<string> codes) : base(folder, device)
        {
            _trigger = trigger;
            _codes = new Queue<string>(codes);
        }

        protected override int FrameLength(List<byte> received) => TextFrameLength(received);

        // Once the codes are used up no code is in view and the reader stays silent.
        protected override byte[] Answer(byte[] frame)
        {
            if (Encoding.ASCII.GetString(frame) != _trigger || !_codes.TryDequeue(out string code))
                return null;
            return Text(code + "\r");
        }
    }
}
