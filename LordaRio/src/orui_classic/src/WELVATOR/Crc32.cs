using System.Security.Cryptography;

namespace orui_classic.src.WELVATOR
{
    /// <summary>
    /// The standard CRC-32 (reflected polynomial 0xEDB88320, initial value and final xor
    /// 0xFFFFFFFF) as a hash algorithm; the result bytes are big-endian, so their hex reads as the
    /// usual CRC-32 text.
    /// </summary>
    public class Crc32 : HashAlgorithm
    {
        private static readonly uint[] Table = CreateTable();
        private uint _crc;

        public Crc32()
        {
            HashSizeValue = 32;
            Initialize();
        }

        /// <summary>
        /// The last computed value, big-endian.
        /// </summary>
        public byte[] CrcValueArr { get; private set; }

        public override void Initialize()
        {
            _crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                _crc = (_crc >> 8) ^ Table[(_crc ^ array[i]) & 0xFF];
            }
        }

        protected override byte[] HashFinal()
        {
            uint value = ~_crc;
            CrcValueArr = new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
            return CrcValueArr;
        }

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
