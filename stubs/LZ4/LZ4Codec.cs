// Stand-in for the LZ4 codec API that the library calls (LZ4.LZ4Codec): hands on to the served package K4os.Compression.LZ4.
using K4os.Compression.LZ4;

namespace LZ4
{
    public static class LZ4Codec
    {
        public static int Encode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength)
        {
            return K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, output, outputOffset, outputLength);
        }

        public static int Decode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength, bool knownOutputLength)
        {
            return K4os.Compression.LZ4.LZ4Codec.Decode(input, inputOffset, inputLength, output, outputOffset, outputLength);
        }
    }
}
