using System;
using System.IO;
using System.Threading;

namespace FileHoster.Services
{
    public static class FileSystemAccess
    {
        #region Constants
        /// <summary>
        /// Allows up to 4 attempts with 3 waits between them, about 750 ms in total.
        /// </summary>
        public const int NumberOfRetries = 4;
        public const int DelayInMs = 250; 
        #endregion

        /// <summary>
        /// Tries to execute the action and retries after a delay in case of an exception. After a given number of retries, the exception is thrown
        /// </summary>
        public static T TryExecute<T>(Func<T> action)
        {
            var retries = 0;
            while (true)
            {
                retries++;
                try
                {

                    return action.Invoke();
                
                }
                catch (IOException)
                {
                    // Only IOException is retried; any other exception propagates on the first
                    // attempt.
                    if (retries >= NumberOfRetries)
                    {
                        throw;
                    }
                    Thread.Sleep(DelayInMs);
                }
            }
           
        }

        /// <summary>
        /// Reads a file from the file system, and retries after a delay in case of an exception. After a given number of retries, the exception is thrown
        /// </summary>
        public static byte[] TryReadFileBytes(string path)
        {
            return TryExecute(() => File.ReadAllBytes(path));
        }
    }
}
