/*
 * Pairs a stored file's location with its encryption identifier, as StoreFile returns them.
 */
namespace FileHoster.Types
{
    public class StoredFileDescriptor
    {
        public string Location { get; set; }
        public string EncryptionIdentifier { get; set; }
    }
}
