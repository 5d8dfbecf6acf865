/*
 * The outcome of DecryptData: a failure flag, whether a peer key verified the signature, and the
 * decrypted text.
 */
namespace InstUniPacker
{
    /// <summary>
    /// Результат вскрытия пакета
    /// </summary>
    public class RsaUniPackerResult
    {
        public bool IsErrorDecryption { get; set; }

        public bool IsSigned { get; set; }

        public string DecriptionResult { get; set; }
    }
}
