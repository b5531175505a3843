using System;
using System.Diagnostics;
using System.IO;
using Npgsql;

namespace Tests
{
    /// <summary>
    /// The PostgreSQL server behind the SQL Server stand-in (FILEHOSTER_TEST_PG, as .ci/run starts
    /// it) and the built programs, switched to the stand-in as the README does.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// The fallback is loopback port 5433 as user postgres. ConnectionString appends Database=
        /// for each call.
        /// </summary>
        public static readonly string Server = Environment.GetEnvironmentVariable("FILEHOSTER_TEST_PG") ?? "Host=127.0.0.1;Port=5433;Username=postgres";

        public static readonly string RepositoryRoot = FindRepositoryRoot();

        private static readonly Lazy<string> DbManagerFolder = new Lazy<string>(() =>
        {
            var folder = Path.Combine(Path.GetTempPath(), "filehoster-dbmanager-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(Path.Combine(RepositoryRoot, "Quatevio.FileHoster.DbManager", "bin", "Debug", "net48")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            Run("bash", Path.Combine(RepositoryRoot, "stubs", "SqlServerStandIn", "use-stand-in.sh"), folder, Path.Combine(folder, "Quatevio.FileHoster.DbManager.exe.config"));
            return folder;
        });

        public static string ConnectionString(string database) => $"{Server};Database={database}";

        /// <summary>
        /// The prefix plus the first 12 lowercase hex digits of a new GUID gives each test its own
        /// database name.
        /// </summary>
        public static string NewDatabaseName() => "filehoster_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// Runs Quatevio.FileHoster.DbManager.exe under Mono and gives its exit code as the
        /// program returned it.
        /// </summary>
        public static int RunDbManager(params string[] args)
        {
            var allArgs = new string[args.Length + 1];
            allArgs[0] = Path.Combine(DbManagerFolder.Value, "Quatevio.FileHoster.DbManager.exe");
            args.CopyTo(allArgs, 1);
            // Casting to byte and then sbyte turns exit codes 128 to 255 back into negatives. For
            // example, 252 becomes -4 and 254 becomes -2, the values DbManagerTests expect.
            return (sbyte) (byte) Run("mono", allArgs);
        }

        public static object Scalar(string database, string sql, params (string, object)[] parameters)
        {
            using (var connection = new NpgsqlConnection(ConnectionString(database)))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
                connection.Open();
                // ExecuteScalar gives the first column of the first row, or null when no row comes
                // back. PostgreSQL's count(*) arrives as a long, which is why callers compare with
                // 1L.
                return command.ExecuteScalar();
            }
        }

        public static bool Exists(string database) =>
            Scalar("postgres", "SELECT count(*) FROM pg_database WHERE datname = @name", ("name", database)).Equals(1L);

        public static void Drop(string database)
        {
            // Pooled connections would keep sessions open on the database. Clearing the pools and
            // using WITH (FORCE) end those sessions so the drop does not fail with the database
            // still in use.
            NpgsqlConnection.ClearAllPools();
            Scalar("postgres", $"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)");
        }

        private static int Run(string program, params string[] args)
        {
            // Each argument is wrapped in double quotes so that paths containing spaces stay one
            // argument.
            var start = new ProcessStartInfo(program, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_IOMAP=all is set for every program started here, bash included, not only for
            // mono.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Standard output is read asynchronously while standard error is read to the end
                // synchronously. Because both pipes are drained at once, a full pipe cannot stall
                // the child.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Console.WriteLine(output.Result + error);
                return process.ExitCode;
            }
        }

        private static string FindRepositoryRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "FileHoster.slnx"))) folder = folder.Parent;
            return folder.FullName;
        }
    }
}
