// Stand-in for the Unity engine (not Unity itself): AudioClip, AudioSource, and Microphone, whose
// devices are 16-bit PCM WAV files registered with the stand-in. WavFile is the stand-in's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal float[] data;

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        public float length
        {
            get { return (float)samples / frequency; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++)
            {
                this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            }
            return true;
        }

        /// <summary>
        /// Reads past the end of the clip wrap round to its start, as for a looping clip.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            }
            return true;
        }
    }

    /// <summary>
    /// Keeps what it has played: a clip cut short by the next Play keeps only its played part.
    /// </summary>
    public class AudioSource : MonoBehaviour
    {
        public AudioClip clip;
        /// <summary>
        /// Stored but not used: playedSamples hold the clip's samples unchanged, unlike Unity,
        /// which pans and attenuates 3D sound by this blend.
        /// </summary>
        public float spatialBlend;
        readonly List<float> played = new List<float>();
        int playStartIndex;
        float playStart;
        float playEnd;

        public bool isPlaying
        {
            // This stub has no loop setting, so playback always ends once the clip's length has
            // passed, unlike Unity's AudioSource, whose loop property keeps it playing.
            get { return Time.time < playEnd; }
        }

        /// <summary>
        /// Stand-in only: the samples played so far, at playedFrequency.
        /// </summary>
        public float[] playedSamples
        {
            get { return played.ToArray(); }
        }

        public int playedFrequency { get; private set; }

        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            if (isPlaying)
            {
                int heard = playStartIndex + (int)((Time.time - playStart) * playedFrequency);
                played.RemoveRange(heard, played.Count - heard);
            }
            var samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);
            playStartIndex = played.Count;
            played.AddRange(samples);
            playedFrequency = clip.frequency;
            playStart = Time.time;
            playEnd = Time.time + clip.length;
        }
    }

    /// <summary>
    /// Each recording is a looping clip that the frame loop fills in real time from the device's
    /// input, resampled to the asked frequency; after the input ends the device gives silence.
    /// </summary>
    public static class Microphone
    {
        sealed class Recording
        {
            internal AudioClip clip;
            internal float[] input;
            internal bool loop;
            internal float start;
            internal long written;
        }

        static readonly List<KeyValuePair<string, WavFile>> inputs = new List<KeyValuePair<string, WavFile>>();
        static readonly Dictionary<string, Recording> recordings = new Dictionary<string, Recording>();

        public static string[] devices
        {
            get
            {
                lock (inputs)
                {
                    return inputs.Select(d => d.Key).ToArray();
                }
            }
        }

        /// <summary>
        /// Stand-in only: plugs in a device that plays the WAV file; it is listed last.
        /// </summary>
        public static void AddDevice(string deviceName, string wavPath)
        {
            WavFile wav = WavFile.Read(wavPath);
            lock (inputs)
            {
                inputs.Add(new KeyValuePair<string, WavFile>(deviceName, wav));
            }
        }

        /// <summary>
        /// Stand-in only: unplugs a device, which ends its recording.
        /// </summary>
        public static void RemoveDevice(string deviceName)
        {
            lock (inputs)
            {
                inputs.RemoveAll(d => d.Key == deviceName);
                recordings.Remove(deviceName);
            }
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            lock (inputs)
            {
                string name = Resolve(deviceName);
                WavFile wav = inputs.FirstOrDefault(d => d.Key == name).Value;
                if (wav == null)
                {
                    Debug.LogError("Microphone: no device named " + deviceName);
                    return null;
                }
                AudioClip clip = AudioClip.Create(name, lengthSec * frequency, 1, frequency, false);
                recordings[name] = new Recording { clip = clip, input = wav.Resample(frequency), loop = loop, start = Time.time };
                return clip;
            }
        }

        public static void End(string deviceName)
        {
            lock (inputs)
            {
                recordings.Remove(Resolve(deviceName) ?? "");
            }
        }

        public static bool IsRecording(string deviceName)
        {
            lock (inputs)
            {
                return recordings.ContainsKey(Resolve(deviceName) ?? "");
            }
        }

        /// <summary>
        /// The write head: the clip sample that the device writes next.
        /// </summary>
        public static int GetPosition(string deviceName)
        {
            lock (inputs)
            {
                return recordings.TryGetValue(Resolve(deviceName) ?? "", out Recording r) ? (int)(r.written % r.clip.samples) : 0;
            }
        }

        /// <summary>
        /// Null names the default device, the first one listed.
        /// </summary>
        static string Resolve(string deviceName)
        {
            return deviceName ?? inputs.Select(d => d.Key).FirstOrDefault();
        }

        internal static void Fill()
        {
            lock (inputs)
            {
                foreach (var pair in recordings.ToList())
                {
                    Recording r = pair.Value;
                    long target = (long)((Time.time - r.start) * r.clip.frequency);
                    if (!r.loop)
                    {
                        target = Math.Min(target, r.clip.samples);
                    }
                    for (; r.written < target; r.written++)
                    {
                        r.clip.data[r.written % r.clip.data.Length] = r.written < r.input.Length ? r.input[r.written] : 0f;
                    }
                }
            }
        }

        internal static void EndAll()
        {
            lock (inputs)
            {
                recordings.Clear();
            }
        }
    }

    /// <summary>
    /// Stand-in only: a mono view of a 16-bit PCM WAV file, and the writer of one.
    /// </summary>
    public sealed class WavFile
    {
        public float[] samples;
        public int sampleRate;

        /// <summary>
        /// Channels are mixed down to one.
        /// </summary>
        public static WavFile Read(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                {
                    throw new InvalidDataException(path + " is not a WAV file");
                }
                reader.ReadBytes(8);
                int channels = 0, rate = 0, bits = 0;
                while (true)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    if (id == "fmt ")
                    {
                        byte[] fmt = reader.ReadBytes(size);
                        channels = BitConverter.ToInt16(fmt, 2);
                        rate = BitConverter.ToInt32(fmt, 4);
                        bits = BitConverter.ToInt16(fmt, 14);
                    }
                    else if (id == "data")
                    {
                        if (bits != 16 || channels < 1)
                        {
                            throw new InvalidDataException(path + " is not 16-bit PCM");
                        }
                        byte[] data = reader.ReadBytes(size);
                        var samples = new float[data.Length / 2 / channels];
                        for (int i = 0; i < samples.Length; i++)
                        {
                            for (int c = 0; c < channels; c++)
                            {
                                samples[i] += BitConverter.ToInt16(data, (i * channels + c) * 2) / 32768f / channels;
                            }
                        }
                        return new WavFile { samples = samples, sampleRate = rate };
                    }
                    else
                    {
                        reader.ReadBytes(size + (size & 1));
                    }
                }
            }
        }

        public static void Write(string path, float[] samples, int sampleRate)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + samples.Length * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(sampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Length * 2);
                foreach (float s in samples)
                {
                    writer.Write((short)Math.Max(-32768, Math.Min(32767, Math.Round(s * 32768))));
                }
            }
        }

        /// <summary>
        /// Linear interpolation to another rate.
        /// </summary>
        internal float[] Resample(int rate)
        {
            var output = new float[(long)samples.Length * rate / sampleRate];
            for (int i = 0; i < output.Length; i++)
            {
                double position = (double)i * sampleRate / rate;
                int index = (int)position;
                float next = index + 1 < samples.Length ? samples[index + 1] : samples[index];
                output[i] = (float)(samples[index] + (next - samples[index]) * (position - index));
            }
            return output;
        }
    }
}
