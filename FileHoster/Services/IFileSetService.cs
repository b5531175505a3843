/*
 * File set operations, each scoped to an application: creating sets, storing files, issuing access
 * tokens, downloading a set as one file by token, and deleting. DeleteWithoutCheck works in the
 * caller's context, so the caller saves the changes, as the expiry job does.
 */
using System;
using DataContracts;
using DbEntities;

namespace FileHoster.Services
{
    public interface IFileSetService : IBaseService
    {
        FileSetCreateResult Create(IApplication application, FileSetCreateInformation fileSetCreateInformation);
        void StoreFile(IApplication application, Guid fileSetId, string fileName, byte[] content);
        string CreateAccessToken(IApplication application, FileSetCreateAccessInformation createInformation);
        DownloadResult DownloadAsSingleFile(IApplication application,string accessToken);
        void Delete(IApplication application, Guid fileSetId);
        void DeleteWithoutCheck(IAbstractDbContext dbContext, IApplication application, Guid fileSetId);
    }
}
