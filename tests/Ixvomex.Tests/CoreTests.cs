/*
 * Checks IxvomexCore by round trips: a synthetic tone is encoded and decoded by each of the three
 * codecs and compared by RMS error, with the encoded size checked against that codec's bytes per
 * sample. Compression and encryption wrap encoded audio and must give back the exact bytes.
 * Decryption under another key must report failure with an empty result. Scene also uses Voice to
 * write the microphone's WAV input.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Ixvomex;
using Xunit;

namespace Ixvomex.Tests
{
    /// <summary>
    /// IxvomexCore as the transports use it: encode, compress or encrypt, then undo it.
    /// </summary>
    public class CoreTests
    {
        readonly IxvomexCore core = new IxvomexCore();

        /// <summary>
        /// Sums a 440 Hz sine at amplitude 0.5 and a 97 Hz sine at 0.2, sampled at rate. The peak
        /// stays below 0.7, so every sample is inside [-1, 1]. At i = 0 both terms are 0.
        /// </summary>
        internal static float[] Voice(int count, int rate = 8000)
        {
            return Enumerable.Range(0, count).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / rate) + 0.2 * Math.Sin(2 * Math.PI * 97 * i / rate))).ToArray();
        }

        [Theory]
        [InlineData(AudioEncodingType.UncompressedPCM, 2, 0.0001)]
        [InlineData(AudioEncodingType.MuLaw, 1, 0.02)]
        [InlineData(AudioEncodingType.ADPCM, 0.5, 0.05)]
        public void EachEncodingRoundTripsWithinItsTolerance(AudioEncodingType encoding, double bytesPerSample, double tolerance)
        {
            // The cast gives the nested conditional a delegate type, because method groups alone
            // have none. Any encoding that is neither PCM nor MuLaw falls through to ADPCM.
            Func<float[], byte[]> encode = encoding == AudioEncodingType.UncompressedPCM ? core.EncodeAudio : encoding == AudioEncodingType.MuLaw ? (Func<float[], byte[]>)core.EncodeAudioMuLaw : core.EncodeAudioADPCM;
            Func<byte[], float[]> decode = encoding == AudioEncodingType.UncompressedPCM ? core.DecodeAudio : encoding == AudioEncodingType.MuLaw ? (Func<byte[], float[]>)core.DecodeAudioMuLaw : core.DecodeAudioADPCM;
            // The odd count checks that ADPCM, at half a byte per sample, keeps a trailing sample.
            // For 4001 samples ADPCM may take 2000.5 to 2004.5 bytes.
            foreach (int count in new[] { 4001, 4000 })
            {
                float[] input = Voice(count);
                byte[] encoded = encode(input);
                float[] output = decode(encoded);

                Assert.Equal(count, output.Length);
                Assert.InRange(encoded.Length, count * bytesPerSample, count * bytesPerSample + 4);
                // Zip pairs the samples by position, and the lengths were already asserted equal,
                // so no sample is skipped.
                double rms = Math.Sqrt(input.Zip(output, (a, b) => (a - b) * (a - b)).Average());
                Assert.True(rms < tolerance, $"{encoding}: rms error {rms}");
            }
            // Empty input must give empty output in both directions, not throw.
            Assert.Empty(encode(new float[0]));
            Assert.Empty(decode(new byte[0]));
        }

        [Fact]
        public void CompressRoundTripsAndZeroBytesStayZero()
        {
            byte[] data = core.EncodeAudio(Voice(4000));

            byte[] compressed = core.Compress(data, CompressionLevel.Optimal);

            Assert.Equal(data, core.Decompress(compressed));
            // Decompressing zero bytes must give zero bytes rather than throw.
            Assert.Empty(core.Decompress(new byte[0]));
        }

        [Fact]
        public void DecryptGivesTheDataBackAndFailsUnderAnotherKey()
        {
            // A fresh random 32-byte key and 16-byte IV, passed as base64 strings as the
            // transports take them.
            string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            string iv = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            byte[] data = core.EncodeAudioMuLaw(Voice(4000));

            // EncryptAudioData takes a compression level, so it compresses as well as encrypts.
            byte[] encrypted = core.EncryptAudioData(data, key, iv, CompressionLevel.Fastest);

            var (ok, decrypted) = core.DecryptAudioData(encrypted, key, iv);
            Assert.True(ok);
            Assert.Equal(data, decrypted);
            // One wrong key has the right length and one is not base64 at all. Each must give
            // (false, empty), not an exception.
            foreach (string wrongKey in new[] { Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), "not a key" })
            {
                (ok, decrypted) = core.DecryptAudioData(encrypted, wrongKey, iv);
                Assert.False(ok);
                Assert.Empty(decrypted);
            }
        }
    }
}
