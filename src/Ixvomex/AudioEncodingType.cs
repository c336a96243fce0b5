/*
 * Lists three audio encoding choices: uncompressed PCM, mu-law and ADPCM.
 */
namespace Ixvomex
{

    public enum AudioEncodingType
    {
        UncompressedPCM,
        MuLaw,
        ADPCM
    }
}
