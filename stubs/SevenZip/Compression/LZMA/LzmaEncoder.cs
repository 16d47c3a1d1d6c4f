// Stand-in for the LZMA SDK's encoder (not served by NuGet), handing the work on to
// SharpCompress's LzmaStream. SharpCompress fixes lc 3, lp 0, pb 2 and bt4, the values that
// UCUpdater.Lip.CompressHandler asks for; the dictionary size, fast bytes and end marker are
// passed on.
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public class Encoder
    {
        private int mDictionarySize = 1 << 22;
        private int mNumFastBytes = 32;
        private bool mEndMarker = false;

        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            for (int i = 0; i < propIDs.Length; i++)
            {
                switch (propIDs[i])
                {
                    case CoderPropID.DictionarySize: mDictionarySize = (int)properties[i]; break;
                    case CoderPropID.NumFastBytes: mNumFastBytes = (int)properties[i]; break;
                    case CoderPropID.EndMarker: mEndMarker = (bool)properties[i]; break;
                }
            }
        }

        private LzmaEncoderProperties Properties
        {
            get { return new LzmaEncoderProperties(mEndMarker, mDictionarySize, mNumFastBytes); }
        }

        /// <summary>
        /// Writes the 5 property bytes: lc/lp/pb, then the dictionary size.
        /// </summary>
        public void WriteCoderProperties(Stream outStream)
        {
            using (var encoder = new LzmaStream(Properties, false, Stream.Null))
            {
                outStream.Write(encoder.Properties, 0, encoder.Properties.Length);
            }
        }

        /// <summary>
        /// Packs inStream from its position to its end into outStream; the sizes and progress are
        /// not used.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object progress)
        {
            using (var encoder = new LzmaStream(Properties, false, outStream))
            {
                inStream.CopyTo(encoder);
            }
        }
    }
}
