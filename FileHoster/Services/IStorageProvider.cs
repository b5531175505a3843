/*
 * Stores, reads and deletes file content for file sets. Each stored file is described by a
 * StoredFileDescriptor, and reading a file takes its path plus an encryption identifier.
 */
using System;
using FileHoster.Types;

namespace FileHoster.Services
{
    public interface IStorageProvider
    {
        StoredFileDescriptor StoreFile(Guid fileSetId, byte[] data);
        byte[] GetFileContent(string path, string encryptionIdentifier);
        void DeleteFileSet(Guid fileSetId);
        void DeleteFile(string path);
    }
}
