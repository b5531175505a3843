/*
 * Command-line tool that reads its settings from prefixed arguments, checks that the required ones
 * are present, and then either deletes the database or brings it up to date through a context
 * built from the connection mode and string. An update applies pending migrations and seeds
 * configuration, unless an output file is given, in which case only the migration script is
 * written. Each missing required argument returns its own negative exit code. Any exception is
 * logged and mapped to -1.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Diagnostics;
using System.IO;
using DbEntities;

namespace Quatevio.FileHoster.DbManager
{
    public class Program
    {
        #region CONST

        // return values
        private const int Success = 0;
        /// <summary>
        /// Failures are negative and distinct, so the exit code alone tells which check failed,
        /// while 0 means success.
        /// </summary>
        private const int ErrorUnknown = -1;
        private const int ErrorConnectionModeMissing = -2;
        private const int ErrorConnectionStringMissing = -3;
        private const int ErrorOperationMissing = -4;

        #endregion CONST

        #region METHODS

        private static int Main(string[] args)
        {
            try
            {
                string operation = null;
                string outputFile = null;
                string connectionMode = null;
                string connectionString = null;
                string collation = null;
                // Arguments are matched by prefix, unknown ones are ignored, and a repeated prefix
                // overwrites the earlier value. Values are trimmed, so "-op= update " yields
                // "update".
                foreach (string parameter in args)
                {
                    if (parameter.StartsWith("-op="))
                    {
                        operation = parameter.Substring("-op=".Length).Trim();
                    }
                    else if (parameter.StartsWith("-outputFile="))
                    {
                        outputFile = parameter.Substring("-outputFile=".Length).Trim();
                    }
                    else if (parameter.StartsWith("-cm="))
                    {
                        connectionMode = parameter.Substring("-cm=".Length).Trim();
                    }
                    else if (parameter.StartsWith("-cs="))
                    {
                        connectionString = parameter.Substring("-cs=".Length).Trim();
                    }
                    else if (parameter.StartsWith("-sqlServerCollation="))
                    {
                        collation = parameter.Substring("-sqlServerCollation=".Length).Trim();
                    }
                }

                // Checks run in this order, so with both -op and -cm missing the exit code is -4,
                // not -2.
                if (string.IsNullOrWhiteSpace(operation))
                {
                    Log("Operation (-op=) missing.");

                    return ErrorOperationMissing;
                }

                if (string.IsNullOrWhiteSpace(connectionMode))
                {
                    Log("Connection mode (-cm=) missing.");

                    return ErrorConnectionModeMissing;
                }

                // The collation only reaches the context when the mode is MsSql, compared
                // case-insensitively. For any other mode, parameters stays null even if
                // -sqlServerCollation was given.
                object parameters = null;
                if (connectionMode.Equals("MsSql", StringComparison.InvariantCultureIgnoreCase))
                {
                    parameters = collation;
                }

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    Log("Connection string (-cs=) missing.");

                    return ErrorConnectionStringMissing;
                }


                // The operation is matched case-insensitively, so "Update" selects the update
                // branch. Anything else throws and ends with ErrorUnknown.
                switch (operation.ToLowerInvariant())
                {
                    case "revert":
                        // Revert builds only a connection from mode and string and deletes the
                        // database through it, without creating a context.
                        Database.Delete(AbstractDbContext.GetDbConnection(connectionMode, connectionString));

                        break;
                    case "update":
                        using (AbstractDbContext dbContext = AbstractDbContext.CreateDbContext(connectionMode, connectionString, parameters))
                        {
                            // Without -outputFile, migrations are applied and saved before
                            // seeding, so seeding sees the migrated schema. With it, nothing is
                            // applied and the script overwrites the file.
                            if (string.IsNullOrWhiteSpace(outputFile))
                            {
                                dbContext.RunPendingMigrations();
                                dbContext.SaveChanges();

                                dbContext.SeedConfiguration();
                                dbContext.SaveChanges();
                            }
                            else
                            {
                                File.WriteAllText(outputFile, dbContext.ScriptPendingMigrations());
                            }
                        }

                        break;

                    default:
                        throw new ArgumentException($"Operation '{operation}' not valid");
                }

                Log($"Successfully completed operation '{operation}'.");

                return Success;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());

                // Validation errors get an extra line from ExceptionUtils after the full exception
                // text.
                if (ex is DbEntityValidationException)
                {
                    Log(ExceptionUtils.GetExceptionMessage(ex));
                }

                return ErrorUnknown;
            }
        }

        /// <summary>
        /// Each message goes to the console unchanged and to Trace with a "Program - " prefix.
        /// </summary>
        private static void Log(string message)
        {
            Console.WriteLine(message);
            Trace.WriteLine($"Program - {message}");
        }
        #endregion METHODS
    }
}
