/*
 * Stores file contents encrypted on the local disk under a root folder, with one folder per file
 * set, and reads, decrypts and deletes them again. StoreFile encrypts with the encrypter's current
 * key identifier and returns the path relative to the root together with that identifier. Callers
 * hand both back to GetFileContent, which decrypts only when an identifier is given. Creating
 * folders and opening files are each tried up to five times, 250 ms apart. Read and write failures
 * surface as FileAccessException and bad paths as DocumentNameInvalidException, while deletions
 * only log their failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using FileHoster.Services.Exceptions;
using FileHoster.Types;
using xyzmo.Sdk.Encryption.Encrypters;

namespace FileHoster.Services
{
    public class FileSystemStorageProvider : IStorageProvider
    {
        private readonly string _storageRootPath;
        private static readonly ILog s_Log = LogManager.GetLogger(nameof(FileSystemStorageProvider));
        private readonly AbstractEncrypter _encrypter;

        public FileSystemStorageProvider(string storageRootPath, AbstractEncrypter encrypter)
        {
            _storageRootPath = storageRootPath;
            _encrypter = encrypter;
            // Creating the root here makes an unusable storage path fail at construction with
            // StorageDirectoryNotCreatedException rather than on the first upload.
            CheckDirectoryAndCreateIfNeeded(storageRootPath);
        }

        public StoredFileDescriptor StoreFile(Guid fileSetId, byte[] data)
        {
            String fileSetIdString = fileSetId.ToString();
            String location = GetLocation(fileSetIdString);

            CheckDirectoryAndCreateIfNeeded(location);

            // Each stored file gets a fresh GUID name, so repeated stores into the same file set
            // do not overwrite each other.
            string documentId = Guid.NewGuid().ToString();
            string documentFilePath = Path.Combine(location, documentId);

            var file = new FileInfo(documentFilePath);

            // The identifier is returned with the location so the bytes can later be decrypted
            // with the key that encrypted them. Encryption runs before the try block, so its
            // failures are not turned into FileAccessException and no file is created.
            var currentEncryptionProviderIdentifier = _encrypter.GetEncryptionKeyIdentifier();
            var encryptedData = _encrypter.Encrypt(data, currentEncryptionProviderIdentifier);
            try
            {
                // FileMode.Create truncates any existing file of that name, and FileShare.None
                // keeps other streams out until the write finishes.
                using (FileStream fileStream = CreateFileStreamWithRetry(file, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    fileStream.SetLength(encryptedData.Length);
                    fileStream.Write(encryptedData, 0, encryptedData.Length);
                }

                return new StoredFileDescriptor()
                {
                    Location = Path.Combine(GetRelativeLocation(fileSetIdString), documentId),
                    EncryptionIdentifier = currentEncryptionProviderIdentifier
                };

            }
            catch (Exception e)
            {
                s_Log.Error($"Error writing file '{file.FullName}'", e);

                // Removes a partly written file so that no broken content stays on disk; a failure
                // here is only logged, so the original error is the one thrown.
                try
                {
                    file.Delete();
                }
                catch (Exception ex)
                {
                    s_Log.Error($"Failed to unlock/delete file of document '{file.FullName}' after error in StoreFile", ex);
                }

                throw new FileAccessException(e);
            }
        }

        public byte[] GetFileContent(string path, string encryptionIdentifier)
        {
            FileInfo file;
            try
            {
                file = new FileInfo(Path.Combine(_storageRootPath, path));
            }
            catch (ArgumentException e)
            {
                // A path containing invalid characters is rejected with ArgumentException and
                // reported as an invalid name rather than as a file access error.
                throw new DocumentNameInvalidException($"Invalid document path {path}", e);
            }

            try
            {
                byte[] docBytes;
                using (FileStream fileStream = CreateFileStreamWithRetry(file, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    docBytes = new byte[fileStream.Length];
                    fileStream.Read(docBytes, 0, docBytes.Length);
                }

                // A blank identifier means the file is returned exactly as stored, without
                // decryption.
                if (!string.IsNullOrWhiteSpace(encryptionIdentifier))
                {
                    // Decrypt document bytes
                    return _encrypter.Decrypt(docBytes, encryptionIdentifier);
                }

                return docBytes;
            }
            catch (Exception e)
            {
                // Decryption errors also land here and are reported as FileAccessException.
                s_Log.Error($"Error reading from file '{file.FullName}'", e);

                throw new FileAccessException(e);
            }
        }

        public void DeleteFileSet(Guid fileSetId)
        {
            string fileSetIdString = fileSetId.ToString();
            // Called outside the try, so a bad path still throws DocumentNameInvalidException,
            // while every delete error below is only logged.
            String location = GetLocation(fileSetIdString);

            try
            {
                var directory = new DirectoryInfo(location);

                if (directory.Exists)
                {
                    // Deletes recursively, removing every file of the set together with its
                    // folder.
                    directory.Delete(true);
                    s_Log.Debug($"deleted FileSet with Id '{fileSetId}'");
                }
                else
                {
                    s_Log.Warn($"Directory '{location}' does not exist!");
                }
            }
            catch (Exception e)
            {
                s_Log.Warn($"Directory '{location}' could not be deleted!", e);
            }
        }

        public void DeleteFile(string path)
        {
            FileInfo file = null;

            try
            {
                file = new FileInfo(Path.Combine(_storageRootPath, path));

                if (file.Exists)
                {
                    file.Delete();
                    s_Log.Debug($"deleted File with path '{file.FullName}'");
                }
                else
                {
                    s_Log.Warn($"File '{file.FullName}' does not exist!");
                }
            }
            catch (ArgumentException e)
            {
                throw new DocumentNameInvalidException($"Invalid document path {path}", e);
            }
            catch (Exception e)
            {
                // file can still be null when the FileInfo constructor failed with an exception
                // other than ArgumentException, hence the null-conditional.
                s_Log.Warn($"File '{file?.FullName}' could not be deleted!", e);
            }
        }

        private string GetLocation(string pathIdentifier)
        {
            try
            {
                // An id shorter than four characters makes Substring throw
                // ArgumentOutOfRangeException, an ArgumentException, so it also ends up as
                // DocumentNameInvalidException.
                return Path.Combine(_storageRootPath, GetRelativeLocation(pathIdentifier));
            }
            catch (ArgumentException e)
            {
                throw new DocumentNameInvalidException($"Invalid document path '{_storageRootPath}' / '{pathIdentifier}'", e);
            }
        }

        private string GetRelativeLocation(string pathIdentifier)
        {
            // For example, id "ab12cd34-..." gives the nested folders ab, then 12, then the full
            // id, so file sets spread over two folder levels by their first four characters.
            return Path.Combine(pathIdentifier.Substring(0, 2), pathIdentifier.Substring(2, 2), pathIdentifier);
        }

        private static FileStream CreateFileStreamWithRetry(FileInfo file, FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
        {
            // The counter drops before each attempt, so there are five attempts with four waits of
            // 250 ms between them, and the fifth failure rethrows the original exception.
            int retriesLeft = 5;
            while (true)
            {
                retriesLeft--;
                try
                {
                    return new FileStream(file.FullName, fileMode, fileAccess, fileShare);
                }
                catch (Exception e)
                {
                    if (retriesLeft <= 0)
                    {
                        throw;
                    }

                    var waitingTimeSpanMs = 250;
                    s_Log.Warn($"Failed to create file '{file.FullName}' - retry in {waitingTimeSpanMs} ms ({retriesLeft} tries left)", e);
                    Thread.Sleep(waitingTimeSpanMs);
                }
            }
        }

        private static void CheckDirectoryAndCreateIfNeeded(string storagePath)
        {
            try
            {
                var directory = new DirectoryInfo(storagePath);

                if (!directory.Exists)
                {
                    CreateFolderWithRetry(directory);
                }
            }
            catch (Exception e)
            {
                // Any failure, including the last attempt of the retried create, is wrapped
                // together with the path that failed.
                throw new StorageDirectoryNotCreatedException(storagePath, e);
            }
        }

        private static void CreateFolderWithRetry(DirectoryInfo dir)
        {
            // Same scheme as for files: five attempts, 250 ms apart, and the last error is
            // rethrown.
            int retriesLeft = 5;
            while (true)
            {
                retriesLeft--;
                try
                {
                    dir.Create();
                    return;
                }
                catch (Exception e)
                {
                    if (retriesLeft <= 0)
                    {
                        throw;
                    }
                    var waitingTimeSpanMs = 250;
                    s_Log.Warn($"Failed to create directory '{dir.FullName}' - retry in {waitingTimeSpanMs} ms ({retriesLeft} tries left)", e);
                    Thread.Sleep(waitingTimeSpanMs);
                }
            }
        }

        public override string ToString()
        {
            return $"{nameof(FileSystemStorageProvider)} with directory '{_storageRootPath}'";
        }
    }
}
