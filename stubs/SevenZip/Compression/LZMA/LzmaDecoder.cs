// Stand-in for the LZMA SDK's decoder (not served by NuGet), handing the work on to
// SharpCompress's LzmaStream. Bad or short data ends in SevenZip.DataErrorException.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public class Decoder
    {
        private byte[] mProperties;

        public void SetDecoderProperties(byte[] properties)
        {
            if (properties.Length < 5 || properties[0] >= 9 * 5 * 5)
                throw new InvalidParamException();
            mProperties = properties;
        }

        /// <summary>
        /// Unpacks inSize bytes of inStream into exactly outSize bytes of outStream.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object progress)
        {
            if (inSize < 0 || outSize < 0)
                throw new DataErrorException();
            try
            {
                using (var decoder = new LzmaStream(mProperties, inStream, inSize, outSize))
                {
                    byte[] buffer = new byte[81920];
                    for (long left = outSize; left > 0; )
                    {
                        int read = decoder.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        if (read <= 0)
                            throw new DataErrorException();
                        outStream.Write(buffer, 0, read);
                        left -= read;
                    }
                }
            }
            catch (Exception e) when (!(e is DataErrorException))
            {
                throw new DataErrorException();
            }
        }
    }
}
