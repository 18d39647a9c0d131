namespace Talrenia.TelerikReporting.Reports;

/// <summary>Binds a ReportBase class to the report file of this name, e.g. "Sales.trdp".</summary>
[AttributeUsage(AttributeTargets.Class)]
public class ReportAttribute(string ReportFile) : Attribute
{
	public string ReportFile { get; } = ReportFile;
}

/// <summary>Marks a property that gets the value of the report parameter of this name.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class ReportParameterAttribute(string ParameterName) : Attribute
{
	public string ParameterName { get; } = ParameterName;
}

/// <summary>
/// Marks a parameterless method whose result replaces the report's SqlDataSource of this name.
/// ParameterDataSource methods feed report parameters, so they also run when only the parameters
/// are asked for.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ReportDataSourceAttribute(string DataSourceName, bool ParameterDataSource = false) : Attribute
{
	public string DataSourceName { get; } = DataSourceName;

	public bool ParameterDataSource { get; set; } = ParameterDataSource;
}
