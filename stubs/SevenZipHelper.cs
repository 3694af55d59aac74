// Stand-in for the LZMA SDK's SevenZipHelper (not served here): the coding is handed to
// SharpCompress. A compressed array stands alone: the 5 coder property bytes, the
// original length (8 bytes), then the LZMA data.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public static class SevenZipHelper
    {
        public static byte[] Compress(byte[] input)
        {
            MemoryStream data = new MemoryStream();
            byte[] properties;
            using (LzmaStream lzma = new LzmaStream(new LzmaEncoderProperties(), false, data))
            {
                lzma.Write(input, 0, input.Length);
                properties = lzma.Properties;
            }
            MemoryStream output = new MemoryStream();
            output.Write(properties, 0, properties.Length);
            output.Write(BitConverter.GetBytes((long)input.Length), 0, 8);
            byte[] compressed = data.ToArray();
            output.Write(compressed, 0, compressed.Length);
            return output.ToArray();
        }

        public static byte[] Decompress(byte[] input)
        {
            byte[] properties = new byte[5];
            Array.Copy(input, properties, 5);
            long length = BitConverter.ToInt64(input, 5);
            using (LzmaStream lzma = new LzmaStream(properties, new MemoryStream(input, 13, input.Length - 13), input.Length - 13, length))
                return new BinaryReader(lzma).ReadBytes((int)length);
        }
    }
}
