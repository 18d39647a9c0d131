using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.Reports;

namespace Talrenia.TelerikReporting.Example.Reports;

public record SalesRow(string Region, int Year, decimal Amount);

/// <summary>Gives the rows of wwwroot/Reports/Sales.trdp for a region and some years.</summary>
[Report("Sales.trdp")]
public class SalesReport(IReportingDbContext<Guid> db) : ReportBase
{
	protected IReportingDbContext<Guid> Db { get; } = db;

	[ReportParameter("Region")]
	public string Region { get; set; }

	[ReportParameter("Years")]
	public List<int> Years { get; set; } = [];

	/// <summary>The years that may be chosen: each chosen year and the ones beside it.</summary>
	[ReportDataSource("YearValues", ParameterDataSource = true)]
	public List<int> GetYearValues() => Years.SelectMany(y => new[] { y - 1, y, y + 1 }).Distinct().Order().ToList();

	[ReportDataSource("SalesRows")]
	public async Task<List<SalesRow>> GetSalesRows()
	{
		var rows = new List<SalesRow>();
		foreach (var year in Years)
		{
			await Task.Yield();
			rows.Add(new SalesRow(Region, year, (year % 100) * 1000m + (Region ?? "").Length));
			ProgressPercentage = 100m * rows.Count / Years.Count;
		}

		ProgressComplete = true;
		return rows;
	}
}
