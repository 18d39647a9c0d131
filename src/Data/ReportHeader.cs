/*
 * A stored report: its file name, under which it is resolved, and a soft-delete flag. The
 * definition bytes are in its ReportVersion rows.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrenia.TelerikReporting.Data;

public interface IReportHeader<TId>
{
	TId IDReportHeader { get; }

	string FileName { get; }
}

public class ReportHeader : IReportHeader<Guid>
{
	[Key]
	public Guid IDReportHeader { get; set; }

	public string FileName { get; set; }

	public bool Deleted { get; set; }
}
