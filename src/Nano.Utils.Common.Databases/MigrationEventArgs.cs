/*
 * Event data with a settable CancelMigration flag, false by default.
 */
using System;

namespace Nano.Utils.Common.Databases
{
    public class MigrationEventArgs : EventArgs
    {
        public bool CancelMigration { get; set; }
    }
}
