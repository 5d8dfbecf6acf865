/*
 * Builds and opens packets made of four length-prefixed blocks: the AES key and IV encrypted with
 * RSA-OAEP under the peer's public key, the UTF-8 text encrypted with AES, the sender's public-key
 * XML, and an RSA SHA-256 signature over the first two blocks. EncryptData uses the own private
 * key to sign. DecryptData uses it to recover the AES key, decrypts the text, then checks the
 * signature against every configured peer key. Both sides need matching key pairs, which
 * GenKeysPair produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace InstUniPacker
{
    /// <summary>
    /// Packs text for a peer: an AES key and IV under the peer's RSA key, the text under AES, the
    /// sender's public key and the sender's signature of the encrypted parts.
    /// </summary>
    public class RsaUniPacker
    {
        /// <summary>
        /// Private-key XML. The parameterless constructor leaves both fields null, and the tests
        /// use such an instance only for GenKeysPair.
        /// </summary>
        private readonly string m_OwnKey;
        /// <summary>
        /// EncryptData encrypts for the first entry only; DecryptData accepts a signature from any
        /// entry.
        /// </summary>
        private readonly List<string> m_PeerPublicKeys;

        public RsaUniPacker()
        {
        }

        public RsaUniPacker(string ownKey, List<string> peerPublicKeys)
        {
            m_OwnKey = ownKey;
            m_PeerPublicKeys = peerPublicKeys;
        }

        /// <summary>
        /// Private-key XML, "\n\r", then public-key XML of a new pair.
        /// </summary>
        public string GenKeysPair()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // Callers split the result on "\n\r" to get [private, public]; the private XML
                // also carries the public parameters.
                return rsa.ToXmlString(true) + "\n\r" + rsa.ToXmlString(false);
            }
        }

        public byte[] EncryptData(string text)
        {
            using (var aes = Aes.Create())
            using (var peer = new RSACryptoServiceProvider())
            using (var own = new RSACryptoServiceProvider())
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                peer.FromXmlString(m_PeerPublicKeys[0]);
                own.FromXmlString(m_OwnKey);
                // With keys from GenKeysPair (2048 bits), the 48 bytes here fit within the OAEP
                // limit: a 32-byte key from Aes.Create plus a 16-byte IV.
                byte[] keys = peer.Encrypt(aes.Key.Concat(aes.IV).ToArray(), true);
                byte[] data;
                using (var encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    data = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                WriteBlock(writer, keys);
                WriteBlock(writer, data);
                WriteBlock(writer, Encoding.UTF8.GetBytes(own.ToXmlString(false)));
                // The signature covers the encrypted key block and the ciphertext, so the receiver
                // can verify the bytes exactly as they arrived.
                WriteBlock(writer, own.SignData(keys.Concat(data).ToArray(), new SHA256CryptoServiceProvider()));
                return stream.ToArray();
            }
        }

        public RsaUniPackerResult DecryptData(byte[] packet)
        {
            var result = new RsaUniPackerResult();
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(packet)))
                using (var own = new RSACryptoServiceProvider())
                using (var aes = Aes.Create())
                {
                    byte[] keys = ReadBlock(reader);
                    byte[] data = ReadBlock(reader);
                    // The sender's embedded public key is read past and not used; the signature is
                    // checked against the configured peer keys instead.
                    ReadBlock(reader);
                    byte[] signature = ReadBlock(reader);
                    own.FromXmlString(m_OwnKey);
                    byte[] aesKeys = own.Decrypt(keys, true);
                    // The IV is the last 16 bytes, AES's block size, and the rest is the key. For
                    // a 48-byte block that gives 32 key bytes.
                    aes.Key = aesKeys.Take(aesKeys.Length - 16).ToArray();
                    aes.IV = aesKeys.Skip(aesKeys.Length - 16).ToArray();
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        // Decryption comes before the signature check, so an unsigned packet still
                        // yields its text; callers must look at IsSigned.
                        result.DecriptionResult = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                    }
                    byte[] signed = keys.Concat(data).ToArray();
                    // True when any peer key verifies the signature; an empty peer list gives
                    // false.
                    result.IsSigned = m_PeerPublicKeys.Any(key => Verify(key, signed, signature));
                }
            }
            catch (Exception)
            {
                // Any failure becomes this flag instead of an exception: a bad length, a packet
                // for another key, bad padding, or a null own key.
                result.IsErrorDecryption = true;
            }
            return result;
        }

        private static bool Verify(string publicKey, byte[] data, byte[] signature)
        {
            using (var peer = new RSACryptoServiceProvider())
            {
                peer.FromXmlString(publicKey);
                return peer.VerifyData(data, new SHA256CryptoServiceProvider(), signature);
            }
        }

        private static void WriteBlock(BinaryWriter writer, byte[] block)
        {
            // BinaryWriter writes the Int32 length in little-endian order, before the bytes.
            writer.Write(block.Length);
            writer.Write(block);
        }

        private static byte[] ReadBlock(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // The length is checked before ReadBytes. The test's bytes 1,2,3,4,5 give a length of
            // 0x04030201 with only 1 byte left, so the packet is rejected.
            if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new CryptographicException();
            }
            return reader.ReadBytes(length);
        }
    }
}
