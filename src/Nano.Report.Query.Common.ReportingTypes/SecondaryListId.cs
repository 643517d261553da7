using System;

namespace Nano.Report.Query.Common.ReportingTypes
{
    /// <summary>The id of a secondary (grouping) list of the reports, such as the one liberation is reported by.</summary>
    public class SecondaryListId
    {
        public SecondaryListId(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }
}
