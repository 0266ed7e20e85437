/*
 * Parses a RIFF WAV stream into its format fields and raw sample bytes, rejecting anything but 8
 * or 16 bit mono or stereo. Convert() then rebuilds it as a PCM WAV with a 44-byte header at 25000
 * Hz, blending each output frame from its two nearest input frames. The constructor must succeed
 * before Convert() is called. Convert() sets Length to the size of the array it returns, and
 * Sample() reads the interleaved data bytes for it.
 */
using System;
using System.IO;
using System.Text;

namespace ColumbiaToolbox
{
    /// <summary>
    /// a PCM WAV sound (8 or 16 bit, mono or stereo) and its conversion to the printer's 25000 Hz.
    /// </summary>
    public class WaveFormat
    {
        const int RATE = 25000;

        short channels;
        int sampleRate;
        short bitsPerSample;
        byte[] data = new byte[0];

        /// <summary>
        /// the number of bytes the last Convert() returned.
        /// </summary>
        public int Length;

        /// <summary>
        /// reads the RIFF file's fmt and data chunks.
        /// </summary>
        public WaveFormat(BinaryReader file)
        {
            if (Encoding.ASCII.GetString(file.ReadBytes(4)) != "RIFF")
            {
                throw new InvalidDataException("not a RIFF file");
            }
            // The RIFF size is skipped; the chunk loop below goes by the stream's own length
            // instead.
            file.ReadInt32();
            if (Encoding.ASCII.GetString(file.ReadBytes(4)) != "WAVE")
            {
                throw new InvalidDataException("not a WAVE file");
            }
            // Walks the chunks while a full 8-byte chunk header remains; chunks other than fmt and
            // data are read and dropped. A file with no fmt chunk leaves sampleRate at 0 and fails
            // the check below. One with no data chunk keeps the empty array and converts to a
            // header with no samples.
            while (file.BaseStream.Position + 8 <= file.BaseStream.Length)
            {
                string id = Encoding.ASCII.GetString(file.ReadBytes(4));
                int size = file.ReadInt32();
                byte[] chunk = file.ReadBytes(size);
                if (id == "fmt ")
                {
                    // Offsets within the fmt chunk: the format tag at 0 is not read, channels are
                    // at 2, the rate at 4 and bits per sample at 14.
                    channels = BitConverter.ToInt16(chunk, 2);
                    sampleRate = BitConverter.ToInt32(chunk, 4);
                    bitsPerSample = BitConverter.ToInt16(chunk, 14);
                }
                else if (id == "data")
                {
                    data = chunk;
                }
                if ((size & 1) == 1 && file.BaseStream.Position < file.BaseStream.Length)
                {
                    file.ReadByte();    /* chunks are padded to an even size */
                }
            }
            if (sampleRate <= 0 || (bitsPerSample != 8 && bitsPerSample != 16) || (channels != 1 && channels != 2))
            {
                throw new InvalidDataException("not an 8 or 16 bit mono or stereo PCM sound");
            }
        }

        /// <summary>
        /// returns the sound resampled to 25000 Hz (linear interpolation) as a WAV file's bytes.
        /// </summary>
        public byte[] Convert()
        {
            int bytesPerSample = bitsPerSample / 8;
            int blockAlign = bytesPerSample * channels;
            // The integer division drops a trailing partial frame.
            long framesIn = data.Length / blockAlign;
            // Rounds framesIn * 25000 / sampleRate to the nearest frame by adding half the
            // divisor. For example, 1000 frames at 50000 Hz give 25025000 / 50000 = 500, and 441
            // frames at 44100 Hz give 11047050 / 44100 = 250. Using long keeps framesIn * 25000
            // from overflowing.
            int framesOut = (int)((framesIn * RATE + sampleRate / 2) / sampleRate);
            // The 44-byte header (sample rate at byte 24, data size at byte 40) plus the samples
            // exactly fill this array, so every write lands inside it.
            byte[] wav = new byte[44 + framesOut * blockAlign];
            BinaryWriter w = new BinaryWriter(new MemoryStream(wav));
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(wav.Length - 8);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write(channels);
            w.Write(RATE);
            w.Write(RATE * blockAlign);
            w.Write((short)blockAlign);
            w.Write(bitsPerSample);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(framesOut * blockAlign);
            for (int frame = 0; frame < framesOut; frame++)
            {
                // The output frame's place counted in input frames. At 44100 Hz, output frame 1
                // sits at 1.764, so it takes 0.236 of input frame 1 and 0.764 of input frame 2.
                double position = (double)frame * sampleRate / RATE;
                // Both neighbours are clamped to the last input frame, so output past the end
                // repeats that frame rather than reading beyond data.
                long before = Math.Min((long)position, framesIn - 1);
                long after = Math.Min(before + 1, framesIn - 1);
                double weight = position - before;
                for (int c = 0; c < channels; c++)
                {
                    double sample = Sample(before, c) * (1 - weight) + Sample(after, c) * weight;
                    if (bytesPerSample == 1)
                    {
                        // 8-bit samples are unsigned around 128; Sample() removes that offset and
                        // this adds it back.
                        w.Write((byte)Math.Round(sample + 128));
                    }
                    else
                    {
                        w.Write((short)Math.Round(sample));
                    }
                }
            }
            Length = wav.Length;
            return wav;
        }

        /* one channel's sample of a frame, centred on 0 */
        double Sample(long frame, int channel)
        {
            // Frames are interleaved channel by channel. In 16-bit stereo, frame 3's right sample
            // starts at byte (3*2+1)*2 = 14.
            long i = (frame * channels + channel) * (bitsPerSample / 8);
            return bitsPerSample == 8 ? data[i] - 128 : BitConverter.ToInt16(data, (int)i);
        }
    }
}
