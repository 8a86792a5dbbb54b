// Stand-in for the MagDrive1000 magnetron power supply: its RAM and EEPROM over 4-byte requests.
using System.Collections.Generic;

namespace DeviceStandIns
{
    public sealed class MagDriveStandIn : StandIn
    {
        private const byte RamPowerSetting = 37;
        private const byte RamPower = 57;
        private const byte RamAddress = 71;
        private const byte EeAddress = 8;

        public MagDriveStandIn(string folder) : base(folder, "magdrive")
        {
        }

        public byte[] Ram { get; } = new byte[256];

        public byte[] Eeprom { get; } = new byte[256];

        public byte Address
        {
            get => Eeprom[EeAddress];
            set => Eeprom[EeAddress] = Ram[RamAddress] = value;
        }

        protected override int FrameLength(List<byte> received) => received.Count >= 4 ? 4 : 0;

        // [command + unit address, memory position, data, checksum]: 0 RAM read, 128 RAM write, 64 EEPROM read, 192 EEPROM write.
        protected override byte[] Answer(byte[] frame)
        {
            int unit = frame[0] & 63;
            if (frame[3] != (frame[0] + frame[1] + frame[2]) % 256 || (unit != 0 && unit != Address))
                return null;
            byte[] memory = (frame[0] & 64) == 0 ? Ram : Eeprom;
            byte position = frame[1];
            if ((frame[0] & 128) != 0)
            {
                memory[position] = frame[2];
                if (memory == Ram && position == RamPowerSetting)
                    Ram[RamPower] = frame[2];
            }
            return new[] { position, memory[position], (byte)((position + memory[position]) % 256) };
        }
    }
}
