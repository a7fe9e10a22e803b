/*
 * Encryption contract keyed by a passphrase and an IV, working either on whole byte arrays or
 * through streams built from a given stream.
 */
using System.IO;

//Interface for how to encrypt data.
public interface IEncryption
{
    byte[] Encrypt( byte[] data, string passphrase, byte[] iv );
    byte[] Decrypt( byte[] data, string passphrase, byte[] iv );

    Stream GetEncryptionStream( Stream stream, string passphrase, byte[] iv );
    Stream GetDecryptionStream( Stream stream, string passphrase, byte[] iv );
}
