/*
 * Turns float samples into bytes in one of three encodings (16-bit PCM, mu-law, IMA ADPCM) and
 * back, and wraps byte buffers in gzip and AES-CBC for sending. EncryptAudioData compresses before
 * it encrypts and DecryptAudioData decrypts before it decompresses, so a caller pairs Compress
 * with Decompress or EncryptAudioData with DecryptAudioData. Each encoder and decoder has a
 * Task.Run wrapper that does the same work off the calling thread. Samples go through ToPcm16,
 * which scales and clamps them. The ADPCM encoder and decoder both update their predictor and step
 * index through ApplyAdpcmNibble, so the two ends track the same values.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Ixvomex
{
    /// <summary>
    /// Encodes, compresses and encrypts voice chunks for the transports, and undoes each step on
    /// receipt. Zero bytes always decode to an empty array, never null: pings and heartbeats
    /// carry no audio.
    /// </summary>
    public class IxvomexCore
    {
        /// <summary>
        /// Added to the step index after each nibble and looked up by the whole nibble; the sign
        /// bit (8) has no effect, so entries 0-7 and 8-15 are the same.
        /// </summary>
        static readonly int[] AdpcmIndexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };

        /// <summary>
        /// Step sizes, indexed by the running step index, which ApplyAdpcmNibble keeps within this
        /// table's bounds.
        /// </summary>
        static readonly int[] AdpcmStepTable =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66,
            73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408,
            449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630,
            9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
        };

        /// <summary>
        /// Added to the magnitude before its exponent is found and taken off again in
        /// DecodeAudioMuLaw, so both methods must use the same value.
        /// </summary>
        const int MuLawBias = 0x84;
        /// <summary>
        /// Keeps magnitude plus bias within 15 bits (32635 + 132 = 32767), the range that the
        /// exponent search starting at 0x4000 covers.
        /// </summary>
        const int MuLawClip = 32635;
        const int AdpcmHeaderSize = 4;

        /// <summary>
        /// The capture clip already has one channel, so the samples only get the gain.
        /// </summary>
        public float[] ConvertToMono(float[] samples, float gain)
        {
            float[] mono = new float[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                mono[i] = samples[i] * gain;
            }
            return mono;
        }

        /// <summary>
        /// Uncompressed PCM: 16-bit little-endian, two bytes a sample.
        /// </summary>
        public byte[] EncodeAudio(float[] samples)
        {
            // Two bytes per sample, low byte first: 0.5 becomes 16384, written as 0x00, 0x40.
            byte[] data = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                short pcm = ToPcm16(samples[i]);
                data[2 * i] = (byte)pcm;
                data[2 * i + 1] = (byte)(pcm >> 8);
            }
            return data;
        }

        public float[] DecodeAudio(byte[] data)
        {
            // An odd trailing byte is dropped by the integer division; the (short) cast restores
            // the sign, so bytes 0x00, 0x80 read as -32768 and give -1.0.
            float[] samples = new float[data.Length / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = (short)(data[2 * i] | (data[2 * i + 1] << 8)) / 32768f;
            }
            return samples;
        }

        /// <summary>
        /// G.711 mu-law, one byte a sample.
        /// </summary>
        public byte[] EncodeAudioMuLaw(float[] samples)
        {
            byte[] data = new byte[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                int pcm = ToPcm16(samples[i]);
                int sign = pcm < 0 ? 0x80 : 0;
                int magnitude = Math.Min(Math.Abs(pcm), MuLawClip) + MuLawBias;
                int exponent = 7;
                // Finds the highest set bit from bit 14 down. Silence traces as pcm 0, magnitude
                // 132, exponent 0 and mantissa (132 >> 3) & 15 = 0.
                for (int mask = 0x4000; (magnitude & mask) == 0 && exponent > 0; mask >>= 1)
                {
                    exponent--;
                }
                int mantissa = (magnitude >> (exponent + 3)) & 0x0F;
                // The code is inverted, so silence goes out as 0xFF; DecodeAudioMuLaw inverts it
                // back before reading its fields.
                data[i] = (byte)~(sign | (exponent << 4) | mantissa);
            }
            return data;
        }

        public float[] DecodeAudioMuLaw(byte[] data)
        {
            float[] samples = new float[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                int code = ~data[i] & 0xFF;
                // Rebuilds the magnitude from mantissa and exponent, then removes the bias: code 0
                // gives ((0 + 132) << 0) - 132 = 0.
                int magnitude = ((((code & 0x0F) << 3) + MuLawBias) << ((code >> 4) & 0x07)) - MuLawBias;
                samples[i] = ((code & 0x80) != 0 ? -magnitude : magnitude) / 32768f;
            }
            return samples;
        }

        /// <summary>
        /// IMA ADPCM, four bits a sample. Each chunk decodes on its own: a four-byte header holds
        /// the first sample (16-bit little-endian), the starting step index and whether the last
        /// nibble is padding; the other samples follow as nibbles, low nibble first.
        /// </summary>
        public byte[] EncodeAudioADPCM(float[] samples)
        {
            // An empty input gives no header at all, which DecodeAudioADPCM turns back into an
            // empty array because it has fewer than four bytes.
            if (samples.Length == 0)
            {
                return new byte[0];
            }
            int nibbles = samples.Length - 1;
            // The first sample sits in the header, so n samples need n - 1 nibbles, rounded up to
            // whole bytes: 4 samples give 3 nibbles, 2 data bytes and a padding flag of 1, while 5
            // samples give 4 nibbles and a flag of 0.
            byte[] data = new byte[AdpcmHeaderSize + (nibbles + 1) / 2];
            int predictor = ToPcm16(samples[0]);
            // Every chunk starts at step index 0 and records it, so no state carries over from the
            // chunk before.
            int index = 0;
            data[0] = (byte)predictor;
            data[1] = (byte)(predictor >> 8);
            data[2] = (byte)index;
            data[3] = (byte)(nibbles % 2);
            for (int i = 0; i < nibbles; i++)
            {
                int step = AdpcmStepTable[index];
                // The difference is taken against the predictor that the decoder will also have,
                // not the previous input sample, so quantisation error does not build up.
                int difference = ToPcm16(samples[i + 1]) - predictor;
                int nibble = difference < 0 ? 8 : 0;
                difference = Math.Abs(difference);
                // Compares the difference with step, step/2 and step/4, setting bits 4, 2 and 1
                // and subtracting each step that fits.
                for (int bit = 4; bit > 0; bit >>= 1, step >>= 1)
                {
                    if (difference >= step)
                    {
                        nibble |= bit;
                        difference -= step;
                    }
                }
                // The same update the decoder runs, which keeps predictor and index equal on both
                // ends.
                ApplyAdpcmNibble(nibble, ref predictor, ref index);
                // Even positions fill the low nibble and odd ones the high nibble, the order
                // DecodeAudioADPCM reads them in; |= relies on the new array starting zeroed.
                data[AdpcmHeaderSize + i / 2] |= (byte)(i % 2 == 0 ? nibble : nibble << 4);
            }
            return data;
        }

        public float[] DecodeAudioADPCM(byte[] data)
        {
            if (data.Length < AdpcmHeaderSize)
            {
                return new float[0];
            }
            // Two nibbles per data byte, minus the padding flag: 6 bytes with flag 1 give (6 - 4)
            // * 2 - 1 = 3 nibbles, so 4 samples.
            int nibbles = (data.Length - AdpcmHeaderSize) * 2 - data[3];
            float[] samples = new float[nibbles + 1];
            int predictor = (short)(data[0] | (data[1] << 8));
            int index = data[2];
            samples[0] = predictor / 32768f;
            for (int i = 0; i < nibbles; i++)
            {
                int nibble = (data[AdpcmHeaderSize + i / 2] >> (i % 2 == 0 ? 0 : 4)) & 0x0F;
                ApplyAdpcmNibble(nibble, ref predictor, ref index);
                samples[i + 1] = predictor / 32768f;
            }
            return samples;
        }

        public Task<byte[]> EncodeAudioAsync(float[] samples)
        {
            // The work runs on the thread pool, so the caller must not change the array until the
            // task completes.
            return Task.Run(() => EncodeAudio(samples));
        }

        public Task<byte[]> EncodeAudioAsyncMuLaw(float[] samples)
        {
            return Task.Run(() => EncodeAudioMuLaw(samples));
        }

        public Task<byte[]> EncodeAudioAsyncADPCM(float[] samples)
        {
            return Task.Run(() => EncodeAudioADPCM(samples));
        }

        public Task<float[]> DecodeAudioAsync(byte[] data)
        {
            return Task.Run(() => DecodeAudio(data));
        }

        public Task<float[]> DecodeAudioAsyncMuLaw(byte[] data)
        {
            return Task.Run(() => DecodeAudioMuLaw(data));
        }

        public Task<float[]> DecodeAudioAsyncADPCM(byte[] data)
        {
            return Task.Run(() => DecodeAudioADPCM(data));
        }

        public byte[] Compress(byte[] data, CompressionLevel level)
        {
            using (var output = new MemoryStream())
            {
                // leaveOpen is true, so disposing the GZipStream writes the final block and
                // trailer while the MemoryStream stays open for ToArray.
                using (var gzip = new GZipStream(output, level, true))
                {
                    gzip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Zero bytes decompress to zero bytes.
        /// </summary>
        public byte[] Decompress(byte[] data)
        {
            if (data.Length == 0)
            {
                // The input array itself is returned, not a copy.
                return data;
            }
            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Compresses at the given level, then encrypts with AES-CBC; key (32 bytes) and IV (16
        /// bytes) are Base64 text.
        /// </summary>
        public byte[] EncryptAudioData(byte[] data, string key, string iv, CompressionLevel level)
        {
            // Compression comes first because encrypted bytes do not compress.
            byte[] compressed = Compress(data, level);
            // Aes.Create defaults to CBC with PKCS7 padding; nothing here catches, so bad Base64
            // or a wrong key or IV length throws to the caller.
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Convert.FromBase64String(key), Convert.FromBase64String(iv)))
            {
                return encryptor.TransformFinalBlock(compressed, 0, compressed.Length);
            }
        }

        /// <summary>
        /// Decrypts and decompresses; gives (false, an empty array) when the key, IV or data don't
        /// fit.
        /// </summary>
        public (bool, byte[]) DecryptAudioData(byte[] data, string key, string iv)
        {
            try
            {
                using (Aes aes = Aes.Create())
                using (ICryptoTransform decryptor = aes.CreateDecryptor(Convert.FromBase64String(key), Convert.FromBase64String(iv)))
                {
                    // Decompress runs inside the try, so corrupt gzip data also gives (false,
                    // empty), as do bad Base64, a wrong key size or bad padding.
                    return (true, Decompress(decryptor.TransformFinalBlock(data, 0, data.Length)));
                }
            }
            catch (Exception)
            {
                return (false, new byte[0]);
            }
        }

        static short ToPcm16(float sample)
        {
            // Scales by 32768 and clamps: 1.0 gives 32768, clamped to 32767, and -1.0 gives
            // -32768.
            return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(sample * 32768f)));
        }

        static void ApplyAdpcmNibble(int nibble, ref int predictor, ref int index)
        {
            int step = AdpcmStepTable[index];
            // delta is step/8, plus step, step/2 and step/4 for bits 4, 2 and 1: step 7 with
            // nibble 5 gives 0 + 7 + 1 = 8, and the index then moves up by 4.
            int delta = step >> 3;
            if ((nibble & 4) != 0) delta += step;
            if ((nibble & 2) != 0) delta += step >> 1;
            if ((nibble & 1) != 0) delta += step >> 2;
            // Bit 8 is the sign; the predictor is clamped to the 16-bit range.
            predictor = Math.Max(short.MinValue, Math.Min(short.MaxValue, (nibble & 8) != 0 ? predictor - delta : predictor + delta));
            index = Math.Max(0, Math.Min(AdpcmStepTable.Length - 1, index + AdpcmIndexTable[nibble]));
        }
    }
}
