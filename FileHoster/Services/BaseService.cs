/*
 * Base for services that log under a given name and run work against a database context from the
 * registered database provider. RunWithDbContext opens a new context for each call and disposes it
 * whether the delegate returns or throws. Any exception is logged with the calling member's name
 * and then rethrown.
 */
using System;
using System.Runtime.CompilerServices;
using log4net;
using DbEntities;

namespace FileHoster.Services
{
    public class BaseService
    {
        private readonly string _serviceName;

        protected ILog Log { get; }

        protected BaseService(string logName)
        {
            _serviceName = logName;
            Log = LogManager.GetLogger(logName);
        }

        /// <summary>
        /// CallerMemberName fills executingAction with the caller's method name, so callers pass
        /// only the delegate.
        /// </summary>
        protected T RunWithDbContext<T>(Func<IAbstractDbContext, T> action, [CallerMemberName] string executingAction = null)
        {
            using (var dbCxt = ServiceRegistry<IBaseService>.Get<IDatabaseProvider>().GetDbContext())
            {
                try
                {
                    return action.Invoke(dbCxt);
                }
                catch (Exception e)
                {
                    Log.Warn(string.Format("Error executing action {0} in Service {1}", executingAction, _serviceName), e);
                    throw e;
                }
            }
        }
    }
}
