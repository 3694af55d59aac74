// Stand-in for a DirectShow microphone: the sound of the .wav file named by the setting
// MICROPHONE_WAV, handed out in chunks of one second, looping. Each chunk is a whole
// WAV file. Without the setting there is no microphone.
using System;
using System.IO;
using System.Text;

namespace DirectShow
{
    public class Microphone
    {
        byte[] format;
        byte[] samples;
        int next;

        public static Microphone Find()
        {
            string file = Environment.GetEnvironmentVariable("MICROPHONE_WAV");
            if (String.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            Microphone m = new Microphone();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                reader.ReadBytes(12);
                while (m.samples == null)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    byte[] body = reader.ReadBytes(size + (size & 1));
                    if (id == "fmt ") m.format = body;
                    if (id == "data") m.samples = body;
                }
            }
            return m;
        }

        public byte[] NextChunk()
        {
            int align = BitConverter.ToInt16(format, 12);
            int size = Math.Min(BitConverter.ToInt32(format, 8) / align * align, samples.Length - next);
            MemoryStream wav = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(wav);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(20 + format.Length + size);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(format.Length);
            writer.Write(format);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(size);
            writer.Write(samples, next, size);
            next = (next + size) % samples.Length;
            return wav.ToArray();
        }
    }
}
