/*
 * Creates and opens measurement-database contexts. The factory-of-factories decides whether a
 * missing file may be created, and each factory turns a connect mode into read-only or read-write
 * options, runs a migration first for Read and Force, and can pair the context with a separate
 * System.Data.SQLite connection. The whole migration runs in a loop that sleeps and retries on
 * busy or locked errors, up to the configured count.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Nano.Utils.Common;
using Nano.Utils.Common.Databases;

namespace Rendario.Applications.NanoMineral.Database
{
    public class XRayDbContextFactoryFactory : IXRayDbContextFactoryFactory
    {
        public IXRayDbContextFactory CreateFactoryForMeasurementDb(string dataFolder, RetryStrategySettings retryStrategySettings = null)
        {
            // With createIfMissing false, read-write connections, the migration's own included,
            // use SqliteOpenMode.ReadWrite, so a missing file fails to open instead of being
            // created.
            return new XRayDbContextFactory(dataFolder, false, retryStrategySettings);
        }

        public IXRayDbContextFactory CreateFactoryForEmptyMeasurementDb(string dataFolder, RetryStrategySettings retryStrategySettings)
        {
            // With createIfMissing true, read-write connections, migration included, create the
            // file when it is missing.
            return new XRayDbContextFactory(dataFolder, true, retryStrategySettings);
        }
    }

    // Opens the measurement database of a data folder. Its schema version is kept in PRAGMA user_version; migrating an
    // older database creates what the model has and the file lacks, after asking through MigrationIsAboutToHappen.
    public class XRayDbContextFactory : IXRayDbContextFactory
    {
        public const string DatabaseFileName = "xraydata.db";
        public const int LatestSchemaVersion = 1;

        /// <summary>
        /// Shared by every factory in the process, so SQLitePCL is initialised once, whichever
        /// factory opens first.
        /// </summary>
        private static readonly object InitLock = new object();
        private static bool _sqliteInitialised;

        private readonly bool _createIfMissing;
        private readonly RetryStrategySettings _retryStrategySettings;

        public XRayDbContextFactory(string dataFolder, bool createIfMissing, RetryStrategySettings retryStrategySettings)
        {
            // Backslashes become the platform separator so Windows-style folders work on any
            // system.
            DatabaseFilePath = Path.Combine(dataFolder.Replace('\\', Path.DirectorySeparatorChar), DatabaseFileName);
            _createIfMissing = createIfMissing;
            _retryStrategySettings = retryStrategySettings;
        }

        public string DatabaseFilePath { get; }
        public bool DatabaseFileExists => File.Exists(DatabaseFilePath);

        public event EventHandler<MigrationEventArgs> MigrationIsAboutToHappen;

        public IXRayDbContext Connect() => Connect(DbConnectMode.Read);

        public IXRayDbContext Connect(DbConnectMode mode) => Open(mode, null);

        /// <summary>
        /// The connection opens only after Open returns, so any migration for Read or Force is
        /// complete before it connects. It is read-only in both read-only modes, and the returned
        /// context owns it and disposes it.
        /// </summary>
        public IXRayDbContext Connect(DbConnectMode mode, out SQLiteConnection connection)
        {
            var readOnly = mode == DbConnectMode.ReadOnly || mode == DbConnectMode.ReadOnLyNoMigration;
            connection = new SQLiteConnection($"Data Source={DatabaseFilePath};Read Only={readOnly}");
            var context = Open(mode, connection);
            connection.Open();
            return context;
        }

        public void MigrateToLatest() => Migrate(true);

        /// <summary>
        /// Migration runs on its own short-lived context and finishes before this context is built,
        /// so the returned context sees the migrated schema.
        /// </summary>
        private XRayDbContext Open(DbConnectMode mode, IDisposable rawConnection)
        {
            if (mode == DbConnectMode.Read || mode == DbConnectMode.Force)
            {
                Migrate(mode == DbConnectMode.Read);
            }
            return new XRayDbContext(Options(mode == DbConnectMode.ReadOnly || mode == DbConnectMode.ReadOnLyNoMigration), rawConnection);
        }

        private DbContextOptions Options(bool readOnly)
        {
            // The flag is read and set under the lock, so concurrent first calls initialise
            // SQLitePCL once.
            lock (InitLock)
            {
                if (!_sqliteInitialised)
                {
                    SQLitePCL.Batteries_V2.Init();
                    _sqliteInitialised = true;
                }
            }
            // Read-only takes precedence; otherwise createIfMissing decides whether a missing file
            // is created. Foreign keys are switched on for every connection, because SQLite leaves
            // them off by default.
            var mode = readOnly ? SqliteOpenMode.ReadOnly : _createIfMissing ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite;
            var connectionString = new SqliteConnectionStringBuilder { DataSource = DatabaseFilePath, Mode = mode, ForeignKeys = true }.ToString();
            return new DbContextOptionsBuilder<XRayDbContext>().UseSqlite(connectionString).Options;
        }

        private void Migrate(bool ask)
        {
            // The version check, the event and the script are retried together as one unit, so
            // each retry reads the version again and may raise the event again.
            WithRetries(() =>
            {
                using (var context = new XRayDbContext(Options(false)))
                {
                    var connection = context.DbConnection;
                    // SQLite reports user_version as 0 until it is set, so both a brand-new file
                    // and one never migrated start below LatestSchemaVersion.
                    var version = Convert.ToInt32(Scalar(connection, "PRAGMA user_version"));
                    if (version >= LatestSchemaVersion)
                    {
                        return;
                    }

                    // A file with no schema objects counts as new and is built without raising the
                    // event; ask is false only for Force, since MigrateToLatest also passes true.
                    var isNew = Convert.ToInt32(Scalar(connection, "SELECT count(*) FROM sqlite_master")) == 0;
                    if (!isNew && ask)
                    {
                        var args = new MigrationEventArgs();
                        MigrationIsAboutToHappen?.Invoke(this, args);
                        if (args.CancelMigration)
                        {
                            // OperationCanceledException is not a SqliteException, so it is not
                            // retried and propagates out of the connect or migrate call.
                            throw new OperationCanceledException("The migration of " + DatabaseFilePath + " was cancelled");
                        }
                    }

                    // With IF NOT EXISTS added, the full create script can run against a partial
                    // schema: missing tables and indexes are created, and existing tables keep
                    // their current columns.
                    var script = context.Database.GenerateCreateScript()
                        .Replace("CREATE TABLE ", "CREATE TABLE IF NOT EXISTS ")
                        .Replace("CREATE INDEX ", "CREATE INDEX IF NOT EXISTS ")
                        .Replace("CREATE UNIQUE INDEX ", "CREATE UNIQUE INDEX IF NOT EXISTS ");
                    // The script and the version bump are committed together, so a failure leaves
                    // user_version unchanged and the next connect tries again.
                    using (var transaction = context.Database.BeginTransaction())
                    {
                        context.Database.ExecuteSqlRaw(script);
                        context.Database.ExecuteSqlRaw($"PRAGMA user_version = {LatestSchemaVersion}");
                        transaction.Commit();
                    }
                }
            });
        }

        /// <summary>
        /// Runs one statement on the already-open connection and returns the first column of the
        /// first row.
        /// </summary>
        private static object Scalar(System.Data.Common.DbConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// attempt counts from 0, so a RetryCount of 3 allows four tries in all; any other
        /// exception, or a busy or locked error on the last try, propagates.
        /// </summary>
        private void WithRetries(Action action)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (SqliteException e) when ((e.SqliteErrorCode == SQLitePCL.raw.SQLITE_BUSY || e.SqliteErrorCode == SQLitePCL.raw.SQLITE_LOCKED) && attempt < (_retryStrategySettings?.RetryCount ?? 0))
                {
                    // Reached only when RetryCount was above zero, which requires the settings to
                    // be non-null.
                    Thread.Sleep(_retryStrategySettings.RetryInterval);
                }
            }
        }
    }
}
