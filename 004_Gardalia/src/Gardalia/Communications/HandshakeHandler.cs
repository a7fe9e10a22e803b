using Gardalia.Objects;
using Gardalia.Objects.Security;

using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Gardalia.Communications
{
    public class HandshakeHandler
    {
        private static Random _random = new Random();
        private static readonly RandomNumberGenerator _secureRandom = RandomNumberGenerator.Create();

        /// <summary>
        /// Processes the handshake 
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="iv">Out parameter of the random nits used to encrypt the handshake</param>
        /// <param name="passphrase">Out parameter passphrase used to encrypt the handshake</param>
        /// <returns></returns>
        public static Message ProcessHandshake(Message message, out byte[] iv, out string passphrase)
        {           
            using (Handshake handshake = new Handshake(false))
            {
                // The message code chooses both the unpack format here and the pack format below,
                // so the two stay matched.
                if (message.Code == MessageCode.Handshake)
                    handshake.Unpack(message.Data[0]);//We are using SSL on the client side so we can just do the normal handshake unpack

                else
                    handshake.JUnpack(message.Data[0]);//We are connecting to a funky server, so we need to use a different method to unpack

                iv = new byte[16];
                // The IV comes from the cryptographic generator; only the key length uses
                // System.Random.
                _secureRandom.GetBytes(iv);

                // The upper bound is exclusive, so the length is 17 to 31 characters, all cut from
                // a 32-character hex GUID.
                int keylength = _random.Next(17, 32);
                passphrase = Guid.NewGuid().ToString("N").Substring(0, keylength);

                KeyExchange exchange = new KeyExchange(passphrase, iv);

                Message toReturn = new Message(MessageCode.Handshake,
                    new byte[][] { handshake.Encrypt(message.Code == MessageCode.Handshake ? exchange.Pack() : exchange.JPack()) });


                return toReturn;
            }
        }
    }
}
