// Stand-in for the part of the LZMA SDK that NuGet does not serve: the property ids that
// UCUpdater.Lip.CompressHandler passes to the encoder.
namespace SevenZip
{
    public enum CoderPropID
    {
        DictionarySize,
        PosStateBits,
        LitContextBits,
        LitPosBits,
        Algorithm,
        NumFastBytes,
        MatchFinder,
        EndMarker
    }
}
