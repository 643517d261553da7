using System;

namespace Nano.Utils.Common.Databases
{
    /// <summary>A database is about to be migrated; a handler that sets CancelMigration stops it.</summary>
    public class MigrationEventArgs : EventArgs
    {
        public bool CancelMigration { get; set; }
    }
}
