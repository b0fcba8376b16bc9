// Stand-in for Windows.Security.Cryptography, part of the stand-in for Windows' Bluetooth API
// (stubs/Windows): copies bytes into and out of an IBuffer.
using System.Linq;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value)
        {
            return new ByteBuffer { Bytes = value.ToArray() };
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = ((ByteBuffer)buffer).Bytes.ToArray();
        }
    }
}
