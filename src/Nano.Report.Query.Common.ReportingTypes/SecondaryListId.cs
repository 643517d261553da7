/*
 * Immutable Guid wrapper; with no equality override, instances compare by reference.
 */
using System;

namespace Nano.Report.Query.Common.ReportingTypes
{
    public class SecondaryListId
    {
        public SecondaryListId(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }
}
