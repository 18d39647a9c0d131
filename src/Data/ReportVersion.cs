/*
 * One version of a report's definition; the highest Version of a header is the current one.
 */
using Microsoft.EntityFrameworkCore;

namespace Talrenia.TelerikReporting.Data;

[PrimaryKey(nameof(ReportHeaderID), nameof(Version))]
public class ReportVersion
{
	public Guid ReportHeaderID { get; set; }

	public int Version { get; set; }

	public byte[] BinaryData { get; set; }
}
