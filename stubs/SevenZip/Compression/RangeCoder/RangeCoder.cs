// Stand-in for the LZMA SDK's range decoder (not served by NuGet): the state that
// BitTreeDecoder's BitDecoder models read from.
using System.IO;

namespace SevenZip.Compression.RangeCoder
{
    class Decoder
    {
        public const uint kTopValue = (1 << 24);
        public uint Range;
        public uint Code;
        public Stream Stream;

        public void Init(Stream stream)
        {
            Stream = stream;
            Code = 0;
            Range = 0xFFFFFFFF;
            for (int i = 0; i < 5; i++)
                Code = (Code << 8) | (byte)Stream.ReadByte();
        }
    }
}
