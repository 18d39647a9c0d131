/*
 * A folder of the report designer, found by its Uri.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrenia.TelerikReporting.Data;

public class ReportFolder
{
	[Key]
	public string Uri { get; set; }

	public string Name { get; set; }
}
