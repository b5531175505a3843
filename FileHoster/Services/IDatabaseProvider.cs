/*
 * Hands out database contexts, which callers such as the expiry job dispose themselves.
 */
using DbEntities;

namespace FileHoster.Services
{
    public interface IDatabaseProvider : IBaseService
    {
        IAbstractDbContext GetDbContext();
    }
}
