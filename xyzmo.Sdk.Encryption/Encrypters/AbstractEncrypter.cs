namespace xyzmo.Sdk.Encryption.Encrypters
{
    /// <summary>
    /// Encrypts stored content under a key identifier that is kept with the content, so the same
    /// identifier decrypts it later.
    /// </summary>
    public abstract class AbstractEncrypter
    {
        /// <summary>
        /// The identifier of the key that new content is encrypted with; null when nothing is
        /// encrypted.
        /// </summary>
        public abstract string GetEncryptionKeyIdentifier();

        public abstract byte[] Encrypt(byte[] data, string encryptionKeyIdentifier);

        public abstract byte[] Decrypt(byte[] data, string encryptionKeyIdentifier);
    }
}
