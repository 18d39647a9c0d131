/*
 * EF Core context on PostgreSQL that implements IReportingDbContext<Guid>. Program registers it
 * for that interface, so the library's services get this database.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.TelerikReporting.Data;

namespace Talrenia.TelerikReporting.Example;

/// <summary>The host's database of report definitions, on PostgreSQL.</summary>
public class ReportingDbContext(DbContextOptions<ReportingDbContext> options) : DbContext(options), IReportingDbContext<Guid>
{
	public DbSet<ReportHeader> ReportHeader { get; set; }

	public DbSet<ReportVersion> ReportVersion { get; set; }

	public DbSet<ReportFolder> ReportFolders { get; set; }
}
