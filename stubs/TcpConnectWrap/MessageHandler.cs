// Small working replacement of the licence messaging library (TcpConnectWrap) that Restrict uses.
// Messages go over a stream as a 4-byte little-endian length followed by UTF-8 JSON;
// a licence is verified by its RSA (SHA-256) signature. It holds no key and grants nothing.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TcpConnectWrap
{
    public class MessageHandler
    {
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        public async Task SerializeAndWrite<T>(Stream stream, T message)
        {
            var body = Encoding.UTF8.GetBytes(serializer.Serialize(message));
            await stream.WriteAsync(BitConverter.GetBytes(body.Length), 0, 4);
            await stream.WriteAsync(body, 0, body.Length);
            await stream.FlushAsync();
        }

        /// <summary>Reads one message of type T as it came, without deserializing it.</summary>
        public async Task<byte[]> ReadBytes<T>(Stream stream)
        {
            var length = BitConverter.ToInt32(await ReadExactly(stream, 4), 0);
            return await ReadExactly(stream, length);
        }

        public async Task<T> Read<T>(Stream stream)
        {
            return await Deserialization<T>(await ReadBytes<T>(stream));
        }

        public Task<T> Deserialization<T>(byte[] data)
        {
            return Task.FromResult(serializer.Deserialize<T>(Encoding.UTF8.GetString(data)));
        }

        /// <summary>Checks the base64 signature of the data with the public key in rsa.</summary>
        public Task<bool> VerifySign(byte[] data, string signature, RSACryptoServiceProvider rsa)
        {
            return Task.FromResult(rsa.VerifyData(data, "SHA256", Convert.FromBase64String(signature)));
        }

        /// <summary>The same for data kept as base64 text (the licence file).</summary>
        public Task<bool> VerifySign(string base64Data, string signature, RSACryptoServiceProvider rsa)
        {
            return VerifySign(Convert.FromBase64String(base64Data), signature, rsa);
        }

        private static async Task<byte[]> ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException("Connection closed before the whole message came");
                read += n;
            }
            return buffer;
        }
    }
}
