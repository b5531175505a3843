/*
 * Describes a configured client application: its id, its access tokens and the storage provider it
 * uses, while also exposing the storage operations itself.
 */
using System.Collections.Generic;

namespace FileHoster
{
    public interface IApplication : Services.IStorageProvider
    {
        string Id { get; set; }
        IEnumerable<string> AccessTokens { get; set; }
        Services.IStorageProvider StorageProvider { get; set; }
    }
}
