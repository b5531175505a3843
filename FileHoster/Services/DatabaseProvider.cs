/*
 * Creates database contexts from a stored mode and connection string, giving a new context on each
 * GetDbContext call.
 */
using DbEntities;

namespace FileHoster.Services
{
    public class DatabaseProvider : IDatabaseProvider
    {
        #region Fields
        private readonly string _dbMode;
        private readonly string _connectionString;
        #endregion

        #region Ctor
        public DatabaseProvider(string dbMode, string connectionString)
        {
            _connectionString = connectionString;
            _dbMode = dbMode;
          
            // Opening and disposing one context checks the settings at construction, so a bad
            // configuration fails before the provider can be registered.
            using (GetDbContext())
            {
                // init test
            }
        }
        #endregion


        public IAbstractDbContext GetDbContext()
        {
            return AbstractDbContext.CreateDbContext(_dbMode, _connectionString);
        }
    }
}
