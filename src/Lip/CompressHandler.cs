/*
 * Compresses and decompresses between streams with the LZMA coder in the usual .lzma layout: 5
 * property bytes, then an 8-byte little-endian uncompressed length, then the compressed data.
 * Encoding writes that header and Decoding reads it back, so output from one is the expected input
 * of the other. Encoding reads the input's Length and Decoding sets Position on both streams, so
 * both need seekable streams.
 */
using System;
using System.IO;
using SevenZip;
using SevenZip.Compression.LZMA;

namespace UCUpdater.Lip
{
    /// <summary>
    /// 圧縮やDecompress用
    /// </summary>
    internal static class CompressHandler
    {
        /// <summary>
        /// Encode
        /// </summary>
        /// <param name="_inStream">入力FileStream</param>
        /// <param name="_outStream">出力FileStream</param>
        public static void Encoding(Stream _inStream, Stream _outStream)
        {
            // 1 << 23 gives an 8 MiB dictionary; since no end marker is written, the decoder
            // relies on the stored length to know where to stop.
            int _dictionary        = 1 << 23;
            Int32 _posStateBits    = 2;
            Int32 _litContextBits  = 3 ;        // for normal files
            Int32 _litPosBits      = 0 ;
            Int32 _algorithm       = 2 ;
            Int32 _numFastBytes    = 128 ;
            string _mf             = "bt4" ;
            bool _eos              = false;    // write eos marker

            CoderPropID[] _properties    = 
			{
				CoderPropID.DictionarySize,
				CoderPropID.PosStateBits,
				CoderPropID.LitContextBits,
				CoderPropID.LitPosBits,
				CoderPropID.Algorithm,
				CoderPropID.NumFastBytes,
				CoderPropID.MatchFinder,
				CoderPropID.EndMarker
			};
            object[] _propertiesValue    = { _dictionary, _posStateBits, _litContextBits, _litPosBits, _algorithm, _numFastBytes, _mf, _eos };

            Int64 _length = _inStream.Length;
            Encoder _encoder = new Encoder();

            _encoder.SetCoderProperties(_properties, _propertiesValue);
            _encoder.WriteCoderProperties(_outStream);
            // Writes the whole input stream's Length low byte first; for example 300 (0x12C)
            // becomes 2C 01 00 00 00 00 00 00.
            for (int i = 0; i < 8; i++) 
            { 
                _outStream.WriteByte((Byte)(_length >> (8 * i)));
            }
            _encoder.Code(_inStream, _outStream, -1, -1, null);
        }

        /// <summary>
        /// Decode
        /// </summary>
        /// <param name="_inStream">入力FileStream</param>
        /// <param name="_outStream">出力FileStream</param>
        public static void Decoding(Stream _inStream, Stream _outStream)
        {
            _inStream.Position = 0;
            _outStream.Position = 0;

            byte[] _properties = new byte[5];
            _inStream.Read(_properties, 0, 5);
            Decoder _decoder = new Decoder();
            _decoder.SetDecoderProperties(_properties);
            Int64 _fileLength = 0;
            // Rebuilds the 64-bit length from the 8 little-endian bytes that Encoding wrote; it is
            // passed as the output size so decoding stops there.
            for (int i = 0; i < 8; i++)
            {
                int _byte = _inStream.ReadByte();
                _fileLength |= ((Int64)(Byte)_byte) << (8 * i);
            }
            Int64 _length = _inStream.Length - _inStream.Position;
            _decoder.Code(_inStream, _outStream, _length, _fileLength, null);
            // Rewinds the output so the caller can read the decompressed data from the start.
            _outStream.Position = 0;
        }
    }
} // UCUpdater.Lip
