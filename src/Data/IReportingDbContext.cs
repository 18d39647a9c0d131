/*
 * The database a host gives the reporting library: report headers, their numbered versions holding
 * the definition bytes, and the designer's report folders.
 */
using Microsoft.EntityFrameworkCore;

namespace Talrenia.TelerikReporting.Data;

public interface IReportingDbContext<TKey>
	where TKey : struct, IEquatable<TKey>
{
	DbSet<ReportHeader> ReportHeader { get; }

	DbSet<ReportVersion> ReportVersion { get; }

	DbSet<ReportFolder> ReportFolders { get; }

	Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
