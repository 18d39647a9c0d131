/*
 * Stand-in for the reporting engine's report model: a report is a tree of items, some bound to a
 * data source, with report parameters and subreports. Only the members the project calls are here.
 */
namespace Telerik.Reporting;

public interface IReportDocument
{
}

public class ReportItemBase
{
	public string Name { get; set; }

	public List<ReportItemBase> Items { get; } = [];

	public IAction Action { get; set; }
}

public class Report : ReportItemBase, IReportDocument
{
	public object DataSource { get; set; }

	public ReportParameterCollection ReportParameters { get; } = [];
}

public class DataItem : ReportItemBase
{
	public object DataSource { get; set; }
}

public class SubReport : ReportItemBase
{
	public ReportSource ReportSource { get; set; }
}

public interface IAction
{
}

public class NavigateToReportAction : IAction
{
	public ReportSource ReportSource { get; set; }
}

public class ReportParameter
{
	public string Name { get; set; }

	public object Value { get; set; }

	public ReportParameterAvailableValues AvailableValues { get; } = new();
}

public class ReportParameterAvailableValues
{
	public object DataSource { get; set; }
}

public class ReportParameterCollection : List<ReportParameter>
{
}

/// <summary>A parameter value passed with a report source.</summary>
public class Parameter
{
	public string Name { get; set; }

	public object Value { get; set; }
}

public class ParameterCollection : List<Parameter>
{
}

public class SqlDataSource
{
	public string Name { get; set; }

	public string ConnectionString { get; set; }

	public string SelectCommand { get; set; }

	public List<SqlDataSourceParameter> Parameters { get; } = [];
}

public class SqlDataSourceParameter
{
	public string Name { get; set; }

	public object Value { get; set; }
}

public class ObjectDataSource
{
	public object DataSource { get; set; }

	public List<ObjectDataSourceParameter> Parameters { get; } = [];
}

public class ObjectDataSourceParameter
{
	public string Name { get; set; }

	public object Value { get; set; }

	public Type DataType { get; set; }
}
