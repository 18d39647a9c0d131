/*
 * Turns a report class's reflection metadata into data for rendering. The constructor copies
 * request parameter values onto properties marked with ReportParameterAttribute and converts JSON
 * arrays and lists into each property's list type. GetDataSources calls every public method marked
 * with ReportDataSourceAttribute, which can read those properties, and awaits any task it returns.
 * It caches the name-to-result map in a static dictionary keyed by the client report source until
 * ClearCache removes the entry. UpdateReportSource loads or takes the report document and walks
 * its item tree, replacing each SqlDataSource whose Name matches a result key with an
 * ObjectDataSource that holds that result.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json.Linq;
using Telerik.Reporting;
using Telerik.Reporting.Services;
using Telerik.Reporting.Services.AspNetCore;
using Telerik.Reporting.XmlSerialization;
using Talrenia.Common.Helpers;
using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.Reports;

namespace Talrenia.TelerikReporting;

public class ReportBaseDataSourceManager<TKey>
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// A static field of a generic class, so one dictionary is shared by every manager with the
    /// same TKey, concurrent requests included; an entry lasts until ClearCache removes it.
    /// </summary>
    private static ConcurrentDictionary<ClientReportSource, Dictionary<string, object>> cache
        = new ConcurrentDictionary<ClientReportSource, Dictionary<string, object>>();

    private IReportingDbContext<TKey> db;
    private ReportBase report;
    private ClientReportSource reportSource;
    private bool ParametersOnly;
    private Source source;

    /// <summary>
    /// A null source is ignored, and removing a source that has no entry does nothing.
    /// </summary>
    public static void ClearCache(ClientReportSource reportSource)
    {
        if (reportSource != null)
        {
            cache.TryRemove(reportSource, out _);
        }
    }

    public ReportBaseDataSourceManager(ReportBase reportBase,
        IReportingDbContext<TKey> context,
        ClientReportSource reportSource,
        bool ParametersOnly,
        Source source)
    {
        this.db = context;
        this.report = reportBase;
        this.reportSource = reportSource;
        this.ParametersOnly = ParametersOnly;
        this.source = source;

        // Without a report source, no parameter properties are set and GetDataSources caches
        // nothing.
        if (reportSource != null)
        {
            var reportParameterProperties = report.GetType().GetProperties()
                .Where(a =>
                {
                    var reportParameterAttr = a.GetCustomAttribute(typeof(ReportParameterAttribute)) as ReportParameterAttribute;

                    if (reportParameterAttr != null)
                    {
                        return true;
                    }

                    return false;
                });

            foreach (var property in reportParameterProperties)
            {
                var reportParameterAttr = property.GetCustomAttribute<ReportParameterAttribute>();
                // A parameter missing from the request leaves its property at its current value.
                if (reportSource.ParameterValues.ContainsKey(reportParameterAttr.ParameterName))
                {
                    object obj = reportSource.ParameterValues[reportParameterAttr.ParameterName];
                    // The property type must be a list type with a parameterless constructor. Its
                    // first generic argument decides how JSON items are read: a List<int> property
                    // with [1,2] gets 1 and 2, and a non-generic list gets each item as a string.
                    if (obj is JArray)
                    {
                        var objList = Activator.CreateInstance(property.PropertyType) as IList;
                        var objListInstanceType = objList.GetType().GenericTypeArguments.FirstOrDefault();
                        MethodInfo method = null;
                        if (objListInstanceType != null)
                        {
                            // Picks the Newtonsoft Value extension that takes one argument and one
                            // type argument, and closes it over the list's element type.
                            method = typeof(Newtonsoft.Json.Linq.Extensions).GetMethods()
                                .Where(a => a.Name == "Value" && a.GetParameters().Length == 1 && a.GetGenericArguments().Length == 1)
                                .FirstOrDefault()
                                ?.MakeGenericMethod(objListInstanceType);
                        }

                        foreach (var item in (obj as JArray))
                        {
                            object convItem;

                            if (method != null)
                            {
                                convItem = method.Invoke(null, [item]);
                            }
                            else
                            {
                                convItem = item.Value<string>();
                            }

                            objList.Add(convItem);
                        }

                        obj = objList;
                    }
                    else if (obj is IList)
                    {
                        var convList = Activator.CreateInstance(property.PropertyType) as IList;
                        var convListInstanceType = convList.GetType().GenericTypeArguments.FirstOrDefault();
                        foreach (var item in (obj as IEnumerable))
                        {
                            var convItem = item.ChangeType(convListInstanceType);
                            convList.Add(convItem);
                        }
                        obj = convList;
                    }
                    else
                    {
                        obj = obj.ChangeType(property.PropertyType);
                    }


                    // Calls the public setter on the report object, so every parameter property
                    // needs one.
                    property.GetSetMethod().Invoke(report, [obj]);
                }
            }
        }
    }

    /// <summary>
    /// A cache hit returns the same dictionary instance that was built on the first call for this
    /// report source.
    /// </summary>
    protected virtual async Task<Dictionary<string, dynamic>> GetDataSources(CancellationToken cancellationToken)
    {
        if (reportSource != null)
        {
            if (cache.TryGetValue(reportSource, out var cached))
            {
                return cached;
            }
        }

        var result = new Dictionary<string, dynamic>();
        // GetMethods returns public instance and static methods, inherited ones included.
        var methods = this.report.GetType().GetMethods();

        foreach (var method in methods)
        {
            var dataSourceAttr = method.GetCustomAttribute(typeof(ReportDataSourceAttribute)) as ReportDataSourceAttribute;
            if (dataSourceAttr != null)
            {
                // Attributes without a DataSourceName are skipped entirely.
                if (dataSourceAttr.DataSourceName != null)
                {
                    // In parameters-only mode, only methods flagged ParameterDataSource run. The
                    // others get an empty instance of their return type, so the data source still
                    // exists but holds no rows.
                    if (!ParametersOnly || dataSourceAttr.ParameterDataSource)
                    {
                        // The method is invoked with no arguments, so data methods must take none
                        // and read their inputs from the properties set in the constructor.
                        dynamic val = this.report.GetType().GetMethod(method.Name).Invoke(report, null);
                        if (val is Task task)
                        {
                            await task;
                            // The task's result type is only known at run time, so Result is read
                            // through reflection after the await.
                            val = task.GetType().GetProperty("Result").GetValue(task);
                        }

                        // A null result gets no entry, so a SqlDataSource with that name is left
                        // in place. Two methods with the same DataSourceName make Add throw.
                        if (val != null)
                            result.Add(dataSourceAttr.DataSourceName, val);
                    }
                    else
                    {
                        // A Task<List<string>> return type is unwrapped to List<string> before it
                        // is instantiated, so the result type needs a parameterless constructor.
                        var returnType = this.report.GetType().GetMethod(method.Name).ReturnType;
                        if (returnType.IsAssignableTo(typeof(Task)))
                        {
                            returnType = returnType.GetGenericArguments()[0];
                        }
                        var inst = Activator.CreateInstance(returnType);
                        result.Add(dataSourceAttr.DataSourceName, inst);
                    }
                }
            }
        }

        if (reportSource != null)
        {
            // Empty results are cached too, so later calls for the same report source skip every
            // data method.
            cache[reportSource] = result;
        }

        return result;
    }

    /// <summary>
    /// Only URI and instance report sources are handled. In both cases the data methods run before
    /// the document's SQL sources are replaced.
    /// </summary>
    public virtual async Task<ReportSource> UpdateReportSource(ReportSource sourceReportSource, CancellationToken cancellationToken)
    {
        if (sourceReportSource is UriReportSource)
        {
            var uriReportSource = (UriReportSource)sourceReportSource;
            // An expression is rejected before the URI is opened as a file.
            ValidateReportSource(uriReportSource.Uri);
            var reportInstance = UnpackageReport(uriReportSource);
            var dataSources = await GetDataSources(cancellationToken);
            SetObjectDataSource(reportInstance, dataSources);

            return CreateInstanceReportSource(reportInstance, uriReportSource);
        }

        if (sourceReportSource is InstanceReportSource)
        {
            var instanceReportSource = (InstanceReportSource)sourceReportSource;
            var dataSources = await GetDataSources(cancellationToken);
            // An instance source is changed in place and returned as the same object.
            SetObjectDataSource((ReportItemBase)instanceReportSource.ReportDocument, dataSources);

            return instanceReportSource;
        }

        throw new NotImplementedException("Handler for the used ReportSource type is not implemented.");
    }

    private ReportSource CreateInstanceReportSource(IReportDocument report, ReportSource originalReportSource)
    {
        InstanceReportSource instanceReportSource = new InstanceReportSource
        {
            ReportDocument = report
        };

        // Copying the original parameters keeps the request's values on the new instance source.
        instanceReportSource.Parameters.AddRange(originalReportSource.Parameters);

        return instanceReportSource;
    }

    private void ValidateReportSource(string value)
    {
        // A value that starts with "=" after trimming is an expression and is rejected.
        if (value.Trim().StartsWith("="))
        {
            throw new InvalidOperationException("Expressions for ReportSource are not supported when changing the connection string dynamically");
        }
    }

    protected virtual Report UnpackageReport(UriReportSource uriReportSource)
    {
        var reportPackager = new ReportPackager();

        // The Uri is used as a local file path and must point to a packaged report.
        using (FileStream sourceStream = File.OpenRead(uriReportSource.Uri))
        {
            return (Report)reportPackager.UnpackageDocument(sourceStream);
        }
    }

    /// <summary>
    /// Reads an XML report definition from the source's Uri, ignoring whitespace nodes.
    /// </summary>
    public static Report DeserializeReport(UriReportSource uriReportSource)
    {
        XmlReaderSettings settings = new XmlReaderSettings();
        settings.IgnoreWhitespace = true;

        using (var xmlReader = XmlReader.Create(uriReportSource.Uri, settings))
        {
            ReportXmlSerializer reportSerializer = new ReportXmlSerializer();
            return (Report)reportSerializer.Deserialize(xmlReader);
        }
    }

    /// <summary>
    /// Reads the XML report definition held as a string in the source.
    /// </summary>
    public static Report DeserializeReport(XmlReportSource xmlReportSource)
    {
        XmlReaderSettings settings = new XmlReaderSettings();
        settings.IgnoreWhitespace = true;

        StringReader textReader = new StringReader(xmlReportSource.Xml);

        using (var xmlReader = XmlReader.Create(textReader, settings))
        {
            ReportXmlSerializer reportSerializer = new ReportXmlSerializer();
            return (Report)reportSerializer.Deserialize(xmlReader);
        }
    }

    protected virtual void SetObjectDataSource(ReportItemBase reportItemBase, Dictionary<string, dynamic> dataSources)
    {
        // An item with no child items is returned unchanged, even a Report with its own data
        // source. Leaf data items are still replaced by their parent's loop below.
        if (reportItemBase.Items.Count() < 1)
        {
            return;
        }

        if (reportItemBase is Report)
        {
            var report = (Report)reportItemBase;
            foreach (var dataSource in dataSources.Keys)
            {
                // Matching is by exact SqlDataSource Name against the data source names from
                // GetDataSources.
                if (report.DataSource is SqlDataSource && ((SqlDataSource)report.DataSource).Name == dataSource)
                {
                    var reportObjDataSource = new ObjectDataSource();
                    reportObjDataSource.DataSource = dataSources[dataSource];
                    report.DataSource = reportObjDataSource;
                }

                foreach (var parameter in report.ReportParameters)
                {
                    if (parameter.AvailableValues != null)
                    {
                        // Parameter available values that come from a matching SQL source are
                        // moved to an object source that holds the same result.
                        if (parameter.AvailableValues.DataSource is SqlDataSource && ((SqlDataSource)parameter.AvailableValues.DataSource).Name == dataSource)
                        {
                            var oldDataSource = (parameter.AvailableValues.DataSource as SqlDataSource);
                            var newDataSource = new ObjectDataSource();
                            newDataSource.DataSource = dataSources[dataSource];

                            foreach (var selectParam in oldDataSource.Parameters)
                            {
                                // Strips "@" from the SQL parameter name before matching. For
                                // example, "@CustomerId" matches a property whose
                                // ReportParameterAttribute name is CustomerId.
                                var paramName = selectParam.Name.Replace("@", "");
                                // this.report is the ReportBase passed to the constructor, not the
                                // Report document being walked.
                                var pi = this.report.GetType().GetProperties().Where(a =>
                                {
                                    var reportParameterAttr = a.GetCustomAttribute(typeof(ReportParameterAttribute)) as ReportParameterAttribute;

                                    if (reportParameterAttr != null
                                        && reportParameterAttr.ParameterName == paramName
                                        )
                                    {
                                        return true;
                                    }

                                    return false;
                                }).FirstOrDefault();
                                if (pi != null)
                                {
                                    var piType = pi.PropertyType;

                                    // A generic property type is reduced to its first argument, so
                                    // List<int> and int? both give int. SQL parameters with no
                                    // matching property are dropped from the new source.
                                    if (piType.IsGenericType)
                                    {
                                        piType = piType.GetGenericArguments()[0];
                                    }

                                    // The name and value expression carry over unchanged, so the
                                    // parameter still binds the same way.
                                    newDataSource.Parameters.Add(new ObjectDataSourceParameter()
                                    {
                                        Name = selectParam.Name,
                                        Value = selectParam.Value,
                                        DataType = piType
                                    });
                                }
                            }

                            parameter.AvailableValues.DataSource = newDataSource;
                        }
                    }
                }
            }
        }

        foreach (var item in reportItemBase.Items)
        {
            // Recurses depth first, so a child's whole subtree is processed before the child's own
            // data source is replaced.
            SetObjectDataSource(item, dataSources);
            // DataItem covers data-bound items, whose SQL sources are replaced here, including
            // leaves that the early return skips.
            if (item is DataItem)
            {
                var dataItem = (DataItem)item;
                foreach (var dataSource in dataSources.Keys)
                {
                    if (dataItem.DataSource is SqlDataSource && ((SqlDataSource)dataItem.DataSource).Name == dataSource)
                    {
                        var reportObjDataSource = new ObjectDataSource();
                        reportObjDataSource.DataSource = dataSources[dataSource];
                        dataItem.DataSource = reportObjDataSource;
                    }
                }
            }
        }
    }
}
