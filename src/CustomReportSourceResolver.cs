/*
 * Finds a report's packaged bytes by name, first as the newest non-deleted version in the
 * reporting database and then as a file under the report directory, and unpackages them into an
 * instance report source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Telerik.Reporting;
using Telerik.Reporting.Services;
using Talrenia.TelerikReporting.Data;

namespace Talrenia.TelerikReporting
{
    public class CustomReportSourceResolver<TKey> : IReportSourceResolver
        where TKey : struct, IEquatable<TKey>
    {
        private readonly IReportingDbContext<TKey> db;
        private readonly ILogger logger;

        public string reportDirectory { get; private set; }

        public CustomReportSourceResolver(string reportDirectory, IReportingDbContext<TKey> reportingDbContext,
            ILogger logger = null)
        {
            this.reportDirectory = reportDirectory;
            db = reportingDbContext;
            this.logger = logger;
        }

        public virtual ReportSource Resolve(string reportId,
            OperationOrigin operationOrigin,
            IDictionary<string, object> currentParameterValues)
        {
            byte[] data = null;
            // Joins each header to its versions, keeps the non-deleted headers whose FileName
            // equals reportId, and takes the BinaryData of the highest Version; this yields null
            // when nothing matches.
            data = db.ReportHeader.Join(db.ReportVersion, h => h.IDReportHeader, v => v.ReportHeaderID, (h, v) => new { h, v })
                    .Where(h => h.h.FileName == reportId && h.h.Deleted == false)
                    .OrderByDescending(h => h.v.Version)
                    .Select(h => h.v.BinaryData)
                    .FirstOrDefault();

            if (data == null)
            {
                // Only a file inside the report directory is read.
                string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(reportDirectory)) + Path.DirectorySeparatorChar;
                // A reportId of "../x.trdp" under "/reports" resolves to "/x.trdp", and an
                // absolute reportId replaces the root entirely; both then fail the StartsWith
                // test.
                string path = Path.GetFullPath(Path.Combine(root, reportId));
                // The comparison is ordinal, so the path must match the root's casing exactly.
                if (path.StartsWith(root, StringComparison.Ordinal) && File.Exists(path))
                {
                    data = File.ReadAllBytes(path);
                }
            }

            if (data == null)
            {
                // Reached when neither the database nor the directory had the report.
                throw new InvalidOperationException($"Report '{reportId}' was not found in the database or on disk at '{reportDirectory}'.");
            }

            using (var stream = new MemoryStream(data))
            {
                var packager = new ReportPackager();
                var report = packager.Unpackage(stream);

                return new InstanceReportSource { ReportDocument = report };
            }
        }
    }
}
