/*
 * Turns a WAVE stream into an AudioClip. It walks the chunks, takes channels, rate and bit depth
 * from the format chunk, and stops at the first data chunk. Anything without data or not 16-bit is
 * rejected with a logged error. Samples are scaled to floats and loaded into a new clip.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace TraversalShared
{
    // Minimal RIFF/WAVE reader for 16-bit PCM clips.
    internal static class Wav
    {
        public static AudioClip Load(Stream s, string name)
        {
            if (s == null)
            {
                Debug.LogError("[Traversal] sound " + name + " is missing.");
                return null;
            }

            // Both the reader and the passed-in stream are disposed when loading ends.
            using (s)
            using (BinaryReader r = new BinaryReader(s))
            {
                // Skips the 12-byte RIFF header.
                r.ReadBytes(12);
                // These defaults apply if no format chunk comes before the data.
                int channels = 1, rate = 44100, bits = 16;
                byte[] data = null;
                // Loops only while a full 8-byte chunk header can still follow. Unknown chunks are
                // skipped along with their pad byte when their size is odd.
                while (r.BaseStream.Position < r.BaseStream.Length - 8L)
                {
                    string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        r.ReadInt16();
                        channels = r.ReadInt16();
                        rate = r.ReadInt32();
                        r.ReadInt32();
                        r.ReadInt16();
                        bits = r.ReadInt16();
                        if (size > 16) r.ReadBytes(size - 16);
                    }
                    else if (id == "data")
                    {
                        data = r.ReadBytes(size);
                        break;
                    }
                    else r.ReadBytes(size + (size & 1));
                }

                if (data == null || bits != 16)
                {
                    Debug.LogError("[Traversal] sound " + name + " isn't 16-bit PCM.");
                    return null;
                }

                // Every 2 bytes form one little-endian sample, and dividing by 32768 maps it into
                // [−1, 1).
                int count = data.Length / 2;
                float[] samples = new float[count];
                for (int i = 0; i < count; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;

                // Clip length is in frames: 1000 stereo samples make 500 frames.
                AudioClip clip = AudioClip.Create(name, count / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
        }
    }
}
