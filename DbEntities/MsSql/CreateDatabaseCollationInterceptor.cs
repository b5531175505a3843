/*
 * Appends the configured collation to CREATE DATABASE statements that pass through EF's command
 * interception, and leaves every other command and every reader and scalar call untouched.
 */
using System;
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;

namespace DbEntities.MsSql
{
    /// <summary>
    /// Gives the CREATE DATABASE command that EF sends the configured collation.
    /// </summary>
    public class CreateDatabaseCollationInterceptor : IDbCommandInterceptor
    {
        private readonly string _collation;

        public CreateDatabaseCollationInterceptor(string collation)
        {
            _collation = collation;
        }

        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            // Leading whitespace and letter case are ignored, so "  CREATE DATABASE x" matches.
            // Only non-query commands are tested, so reader and scalar commands never get the
            // clause.
            if (command.CommandText.TrimStart().StartsWith("create database", StringComparison.InvariantCultureIgnoreCase))
            {
                // The clause goes after the whole existing text: "create database [Shop]" with
                // collation Latin1_General_CI_AS becomes "create database [Shop] COLLATE
                // Latin1_General_CI_AS".
                command.CommandText += " COLLATE " + _collation;
            }
        }

        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
        }

        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
        }

        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
        }

        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
        }

        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
        }
    }
}
