namespace xyzmo.Sdk.Encryption.Encrypters
{
    /// <summary>
    /// Stores the bytes as they are and gives no identifier, so readers return them undecrypted.
    /// </summary>
    public class NoEncryptionEncrypter : AbstractEncrypter
    {
        public override string GetEncryptionKeyIdentifier()
        {
            return null;
        }

        public override byte[] Encrypt(byte[] data, string encryptionKeyIdentifier)
        {
            return data;
        }

        public override byte[] Decrypt(byte[] data, string encryptionKeyIdentifier)
        {
            return data;
        }
    }
}
