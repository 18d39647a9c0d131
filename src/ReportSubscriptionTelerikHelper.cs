/*
 * Prepares report parameters for scheduled report subscriptions on Telerik Reporting and renders
 * reports to bytes. GetReportParameters resolves a report twice: once to learn each declared
 * parameter's type, then through CustomResolver<TKey> with the converted values. It builds view
 * models whose pick lists come from each parameter's SQL, object or CSV data source.
 * GenerateReport turns saved text values into typed values with type converters chosen by GetType,
 * then resolves and renders. A date is either fixed or a relative choice such as first day of last
 * month, which CalculateDate turns into a real date.
 */
using CsvHelper.Configuration;
using CsvHelper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using Telerik.Reporting.Services;
using Talrenia.Common.EFCore;
using Talrenia.Common.Helpers;
using Talrenia.TelerikReporting.Models;

namespace Talrenia.TelerikReporting
{
    public class ReportSubscriptionTelerikHelper
    {
        /// <summary>
        /// One instance shared by all callers; CalculateNextRun delegates to it.
        /// </summary>
        public static Talrenia.Common.Calculations.DateCalculations DateCalculations = new Talrenia.Common.Calculations.DateCalculations();

        /// <summary>
        /// Maps the view model's DataType name to the CLR type that GenerateReport converts into.
        /// Float becomes double, and any other name returns null.
        /// </summary>
        public static Type GetType(Talrenia.TelerikReporting.ViewModels.ReportParameters parameter)
        {
           

            if (parameter.DataType == "String")
            {
                return typeof(string);
            }
            else if (parameter.DataType == "Integer")
            {
                return typeof(Int32);
            }
            else if (parameter.DataType == "Decimal")
            {
                return typeof(Decimal);
            }
            else if (parameter.DataType == "Float")
            {
                return typeof(double);
            }
            else if (parameter.DataType == "Boolean")
            {
                return typeof(bool);
            }
            else if (parameter.DataType == "DateTime")
            {
                return typeof(DateTime);
            }
            return null;
        }

       
        public static Talrenia.TelerikReporting.ViewModels.DateTimeJson ConvertToDateTimeJson(string value)
        {
            // Any JSON failure, plain non-JSON text included, is swallowed and reported as null,
            // so callers can fall back to other parsing.
            try
            {
                Talrenia.TelerikReporting.ViewModels.DateTimeJson dateTimeString = JsonConvert.DeserializeObject<Talrenia.TelerikReporting.ViewModels.DateTimeJson>(value);
                if (dateTimeString != null)
                {
                    return dateTimeString;
                }
            }
            catch
            {
            }

            return null;
        }
        
        /// <summary>
        /// Normalises a stored date value to a DateTime string formatted in the current culture,
        /// which GenerateReport then converts back.
        /// </summary>
        public static string ConvertToValidDateTimeString(string value)
        {
            if (value == null)
            {
                return null;
            }
            try
            {
                // If the JSON holds a relative choice, it wins and is computed from today.
                // Otherwise the fixed DateTime is formatted, or null is returned if it is absent.
                Talrenia.TelerikReporting.ViewModels.DateTimeJson dateTimeString = JsonConvert.DeserializeObject<Talrenia.TelerikReporting.ViewModels.DateTimeJson>(value);
                if (dateTimeString != null)
                {
                    if (dateTimeString.DateCalculatedValue == null)
                    {
                        return dateTimeString.DateTime?.ToString();
                    }
                    else if (dateTimeString.DateCalculatedValue != null)
                    {
                        return CalculateDate(dateTimeString.DateCalculatedValue.Value).ToString();
                    }
                }
            }
            catch
            {
            }

            // Text that is not JSON is read as a browser-style date string. The part before "("
            // (the zone name) is parsed with a fixed weekday, month, day, year, time and
            // GMT-offset pattern; ParseExact throws if it does not match. Text without "(" is
            // returned trimmed.
            if (value.Contains('('))
            {
                value = value.Split('(')[0].Trim();
                return DateTime.ParseExact(value, "ddd MMM dd yyyy HH:mm:ss 'GMT'K", CultureInfo.InvariantCulture).ToString();
            }
            else
            {
                return value.Trim();
            }
        }


        /// <summary>
        /// Builds the parameter view models for a report, with current values echoed back and pick
        /// lists loaded, ready to be shown for editing.
        /// </summary>
        public static async Task<List<Talrenia.TelerikReporting.ViewModels.ReportParameters>> 
            GetReportParameters<TKey>(
                Telerik.Reporting.Services.IReportSourceResolver reportSourceResolver,
                IServiceProvider serviceProvider,
                string ReportName,
                string ReportsPath,
                List<Talrenia.TelerikReporting.ViewModels.ReportParameters> currentParameterValues,
                CancellationToken cancellationToken
                )
            where TKey : struct, IEquatable<TKey>
        {
            var Logger = serviceProvider.GetRequiredService<ILogger<ReportSubscriptionTelerikHelper>>();
            List<Talrenia.TelerikReporting.ViewModels.ReportParameters> reportParameters = new List<Talrenia.TelerikReporting.ViewModels.ReportParameters>();
            Telerik.Reporting.ParameterCollection parameterCollection = new ParameterCollection();


            // First pass, run only when values are supplied: the report's declared parameters give
            // each value's type. The casts throw if the resolver returns anything other than an
            // InstanceReportSource holding a Report.
            if (currentParameterValues != null)
            {
                Telerik.Reporting.ReportParameterCollection ReportParams = ((Telerik.Reporting.Report)((InstanceReportSource)reportSourceResolver.Resolve(ReportName, OperationOrigin.GenerateReportDocument, null)).ReportDocument).ReportParameters;
                foreach (Talrenia.TelerikReporting.ViewModels.ReportParameters p in currentParameterValues)
                {
                    // A value whose name matches no declared parameter is still added below, with
                    // a null value.
                    Telerik.Reporting.ReportParameter rp = ReportParams.Where(a => a.Name == p.Name).FirstOrDefault();
                    object ProcessedValue = null;
                    if (rp != null)
                    {
                        // Multi-value is tested first, so a multi-value parameter that has a value
                        // is read as a JSON string array whatever its type.
                        if (p.ParameterValue != null && rp.MultiValue == true)
                        {
                            //ParameterValue is a String Array
                            ProcessedValue = GetParameterValueArray(p.ParameterValue);
                        }
                        else if (rp.Type == Telerik.Reporting.ReportParameterType.Boolean)
                        {
                            // Booleans take their value from Checked, not from the text. The
                            // result is written back into the caller's item, where the second pass
                            // reads it as ParameterValue.
                            p.ParameterValue = p.Checked ? "true" : "false";
                            ProcessedValue = p.ParameterValue;
                        }
                        else if (p.ParameterValue != null && rp.Type == Telerik.Reporting.ReportParameterType.DateTime)
                        {
                            Talrenia.TelerikReporting.ViewModels.DateTimeJson dateTimeObject = ConvertToDateTimeJson(p.ParameterValue);
                            if (dateTimeObject != null)
                            {
                                // The fixed date and relative choice are stored on the caller's
                                // item so the second pass can copy them to the new view model.
                                p.ParameterValueDateTime = dateTimeObject.DateTime;
                                p.ParameterValueCalculated = dateTimeObject.DateCalculatedValue?.ToString();
                            }

                            ProcessedValue = ConvertToValidDateTimeString(p.ParameterValue);
                        }
                        else
                        {
                            //a normal value
                            ProcessedValue = p.ParameterValue;
                        }
                    }
                    parameterCollection.Add(p.Name, ProcessedValue);
                }
            }
            if (ReportName != null)
            {
                // Second pass: the report is resolved again in parameters-only mode with the
                // converted values and the caller's token. The result follows this report's
                // parameter order, and is empty when ReportName is null.
                CustomResolverController customResolverController = new CustomResolverController
                {
                    CancellationToken = cancellationToken,
                    ParametersOnly = true
                };
                InstanceReportSource results = (InstanceReportSource)(await new CustomResolver<TKey>(ReportsPath, serviceProvider, customResolverController, Logger).ResolveReport2(ReportName, parameterCollection));
                Telerik.Reporting.ReportParameterCollection resolvedParameters = ((Telerik.Reporting.Report)results.ReportDocument).ReportParameters;

                foreach (Telerik.Reporting.ReportParameter parameter in resolvedParameters)
                {

                    // ParameterValue is the caller's text for the same name (booleans already
                    // normalised), or null. Type flags compare the enum name, so Float also sets
                    // IsDecimal; a string that allows blanks counts as nullable.
                    Talrenia.TelerikReporting.ViewModels.ReportParameters ReportParameterNew = new Talrenia.TelerikReporting.ViewModels.ReportParameters
                    {
                        Name = parameter.Name,
                        Text = (!string.IsNullOrWhiteSpace(parameter.Text)) ? parameter.Text : parameter.Name,
                        ParameterValue = currentParameterValues?.Where(a => a.Name == parameter.Name).Select(a => a.ParameterValue).FirstOrDefault(),
                        IsDateTime = parameter.Type.ToString() == "DateTime",
                        IsString = parameter.Type.ToString() == "String",
                        IsInteger = parameter.Type.ToString() == "Integer",
                        IsDecimal = parameter.Type.ToString() == "Decimal" || parameter.Type.ToString() == "Float",
                        IsBool = parameter.Type.ToString() == "Boolean",
                        DataType = parameter.Type.ToString(),
                        IsMultiSelect = parameter.MultiValue,
                        IsNullable = ((parameter.AllowNull || (parameter.Type.ToString() == "String" && parameter.AllowBlank))),
                    };

                    //Checkbox
                    if (ReportParameterNew.IsBool)
                    {
                        //Checkbox checked
                        ReportParameterNew.Checked = ReportParameterNew.ParameterValue == "true";
                    }
                    //DateTime
                    if (ReportParameterNew.IsDateTime)
                    {
                        //Advanced DateTime
                        ReportParameterNew.AvailableValues = GetDateCalculatedParameterValues();
                        // The fixed date and relative choice stored on the caller's item in the
                        // first pass are copied over.
                        ReportParameterNew.ParameterValueDateTime = currentParameterValues?.Where(a => a.Name == parameter.Name).Select(a => a.ParameterValueDateTime).FirstOrDefault();
                        ReportParameterNew.ParameterValueCalculated = currentParameterValues?.Where(a => a.Name == parameter.Name).Select(a => a.ParameterValueCalculated).FirstOrDefault();
                    }

                    // A failure while loading pick-list values, such as a missing column or a
                    // connection error, is logged. The parameter is still returned with whatever
                    // values were read before the failure.
                    try
                    {
                        //AvailableValues
                        if (parameter.AvailableValues.DataSource != null)
                        {
                            // Strips the "= Fields." prefix from the member expressions,
                            // case-insensitively: "= Fields.RegionName" becomes "RegionName", the
                            // column or property name used below.
                            Regex fieldsPrefix = new Regex(@"=\s*Fields\.+", RegexOptions.IgnoreCase);
                            string displayMember = fieldsPrefix.Replace(parameter.AvailableValues.DisplayMember, "").Trim();
                            string valueMember = fieldsPrefix.Replace(parameter.AvailableValues.ValueMember, "").Trim();
                            // A new list replaces any earlier one, including the relative-date
                            // choices given to DateTime parameters, so the data source decides the
                            // options.
                            ReportParameterNew.AvailableValues = new List<Talrenia.TelerikReporting.ViewModels.ReportParameterValue>();

                            if (parameter.AvailableValues.DataSource is Telerik.Reporting.SqlDataSource)
                            {
                                Telerik.Reporting.SqlDataSource dr = (Telerik.Reporting.SqlDataSource)parameter.AvailableValues.DataSource;

                                using (SqlConnection sqlCon = new SqlConnection(dr.ConnectionString))
                                {
                                    sqlCon.Open();

                                    using (SqlCommand command = sqlCon.CreateCommand())
                                    {
                                        command.CommandText = dr.SelectCommand;
                                        // Only Text maps to CommandType.Text; any other command
                                        // type runs as a stored procedure.
                                        command.CommandType = (dr.SelectCommandType == Telerik.Reporting.SqlDataSourceCommandType.Text) ? CommandType.Text : CommandType.StoredProcedure;

                                        foreach (Telerik.Reporting.SqlDataSourceParameter spr in dr.Parameters)
                                        {
                                            object parameterValue = spr.Value;

                                            // A value written as "= Parameters.Region.Value" is
                                            // bound to the first-pass converted value of report
                                            // parameter Region. A name not found there gives null,
                                            // which is bound as DBNull.
                                            Regex parametersPrefix = new Regex(@"=\s*Parameters\.+", RegexOptions.IgnoreCase);
                                            Regex valueSuffix = new Regex(@"\.Value+", RegexOptions.IgnoreCase);
                                            if (parameterValue != null)
                                            {
                                                if (parametersPrefix.IsMatch(parameterValue.ToString() ?? ""))
                                                {
                                                    string parameterField = parametersPrefix.Replace(parameterValue.ToString() ?? "", "");
                                                    parameterField = valueSuffix.Replace(parameterField, "");

                                                    parameterValue = parameterCollection.Where(a => a.Name == parameterField).Select(a => a.Value).FirstOrDefault();
                                                }
                                            }

                                            // Handle multi-value parameters
                                            if (parameterValue != null)
                                            {
                                                // Enumerable values other than strings come from
                                                // multi-value parameters, and each item becomes its
                                                // own SQL parameter.
                                                var enumerable = parameterValue as System.Collections.IEnumerable;
                                                if (enumerable != null && parameterValue is not string)
                                                {
                                                    Dictionary<string, object> paramsMultiValue = new Dictionary<string, object>();

                                                    int ParameterIndex = 1;
                                                    foreach (var item in enumerable)
                                                    {
                                                        {
                                                            // Example: spr.Name "@Ids" with three items yields
                                                            // @IdsMultivalue1, @IdsMultivalue2 and
                                                            // @IdsMultivalue3, numbered from 1.
                                                            string multiValueParamName = spr.Name + "Multivalue" + ParameterIndex.ToString();
                                                            paramsMultiValue.Add(multiValueParamName, item);
                                                            command.Parameters.Add(new SqlParameter(multiValueParamName, item ?? DBNull.Value));

                                                            ParameterIndex++;
                                                        }
                                                    }

                                                    if (paramsMultiValue.Keys.Count > 0)
                                                    {
                                                        // Each occurrence of the original name followed by a
                                                        // word boundary becomes the comma-joined list, so
                                                        // "IN (@Ids)" turns into "IN
                                                        // (@IdsMultivalue1,@IdsMultivalue2,@IdsMultivalue3)".
                                                        // The boundary keeps a longer name such as @IdsAll
                                                        // unchanged.
                                                        command.CommandText = Regex.Replace(command.CommandText, Regex.Escape(spr.Name) + @"\b", String.Join<string>(',', paramsMultiValue.Keys));
                                                    }
                                                    else
                                                    {
                                                        // An empty list leaves the command text as it is and
                                                        // binds the original name to DBNull.
                                                        command.Parameters.Add(new SqlParameter(spr.Name, DBNull.Value));
                                                    }
                                                }
                                                else
                                                {
                                                    command.Parameters.Add(new SqlParameter(spr.Name, parameterValue ?? DBNull.Value));
                                                }
                                            }
                                            else
                                            {
                                                command.Parameters.Add(new SqlParameter(spr.Name, parameterValue ?? DBNull.Value));
                                            }
                                        }

                                        using (SqlDataReader sqlReader = command.ExecuteReader())
                                        {
                                            while (sqlReader.Read())
                                            {
                                                // Columns are found by the names stripped above;
                                                // GetOrdinal throws if one is missing, and the
                                                // surrounding catch logs it.
                                                string rDisplay = sqlReader.GetStringNullable(sqlReader.GetOrdinal(displayMember));
                                                object rValue = sqlReader.GetValue(sqlReader.GetOrdinal(valueMember));
                                                ReportParameterNew.AvailableValues.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue
                                                {
                                                    Text = rDisplay,
                                                    Value = rValue
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                            else if (parameter.AvailableValues.DataSource is Telerik.Reporting.ObjectDataSource)
                            {
                                Telerik.Reporting.ObjectDataSource dr = (Telerik.Reporting.ObjectDataSource)parameter.AvailableValues.DataSource;

                                // The data source object itself is enumerated, and a
                                // non-enumerable one fails the cast and is logged below. Each
                                // item's display and value members are read by name through
                                // reflection.
                                foreach (object o in (System.Collections.IEnumerable)dr.DataSource)
                                {
                                    string rDisplay = o.ReflectionGetValue<string>(displayMember, false);
                                    object rValue = o.ReflectionGetValue(valueMember, false);
                                    ReportParameterNew.AvailableValues.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue
                                    {
                                        Text = rDisplay,
                                        Value = rValue
                                    });
                                }
                            }
                            else if (parameter.AvailableValues.DataSource is Telerik.Reporting.CsvDataSource)
                            {
                                //Efficient way to read a file
                                //https://csvhelper.com/
                                Telerik.Reporting.CsvDataSource dr = (Telerik.Reporting.CsvDataSource)parameter.AvailableValues.DataSource;

                                // The CSV text is taken from the data source's Source and parsed
                                // with the invariant culture.
                                string stringCSV = dr.Source.ToString() ?? "";
                                using (var reader = new StringReader(stringCSV))
                                using (var csv = new CsvReader(reader,new CsvConfiguration( CultureInfo.InvariantCulture) { HasHeaderRecord = dr.HasHeaders }))
                                {
                                    // Skip the header row
                                    csv.Read();
                                    // Read followed by ReadHeader takes the first record as column
                                    // names, which the name-based lookups below rely on.
                                    csv.ReadHeader();

                                    while (csv.Read())
                                    {
                                        // Parse the comma-separated data
                                        string rDisplay = csv[displayMember];
                                        string rValue = csv[valueMember];
                                        ReportParameterNew.AvailableValues.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue()
                                        {
                                            Text = rDisplay,
                                            Value = rValue
                                        });

                                    }
                                }


                            }
                            else
                            {
                                // Any other data-source type logs a warning and leaves an empty
                                // pick list.
                                Logger.LogWarning("Unsupported Data Source on report {ReportName} parameter {ParameterName} type {DataSourceType}",
                                    ReportName,
                                    parameter.Name,
                                    parameter.AvailableValues.DataSource.GetType().FullName);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.LogError(exc, "Error processing report parameter '{ParameterName}'", ReportParameterNew.Name);
                    }
                    reportParameters.Add(ReportParameterNew);
                }
            }



            return reportParameters;
        }

        /// <summary>
        /// Renders a report with saved subscription values and returns the document bytes in the
        /// format passed to RenderReport.
        /// </summary>
        public static async Task<byte[]> GenerateReport<TKey>(
            string reportName,
            List<Talrenia.TelerikReporting.ViewModels.ReportParameters> subscriptionParameters,
            IServiceProvider serviceProvider,
            string reportsPath,
            string format,
            CancellationToken cancellationToken
            ) where TKey : struct, IEquatable<TKey>
        {
            var Logger = serviceProvider.GetRequiredService<ILogger<ReportSubscriptionTelerikHelper>>();
            ReportProcessor reportProcessor = new ReportProcessor();


            // An empty device-info table adds no rendering settings for the chosen format.
            Hashtable deviceInfo = new Hashtable();

            Telerik.Reporting.ParameterCollection parameterCollection = new ParameterCollection();
            foreach (Talrenia.TelerikReporting.ViewModels.ReportParameters p in subscriptionParameters)
            {
                // A multi-select value becomes a List<T> of the parameter's CLR type, built by
                // reflection. MakeGenericType throws if GetType returns null for an unknown
                // DataType.
                if (p.IsMultiSelect)
                {
                    var listType = typeof(List<>).MakeGenericType(GetType(p));
                    IList list = (IList)Activator.CreateInstance(listType);

                    // A blank value gives an empty typed list rather than null.
                    if (string.IsNullOrWhiteSpace(p.ParameterValue) == false)
                    {
                        IList paramList = GetParameterValueArray(p.ParameterValue);
                        foreach (object o in paramList)
                        {
                            object inputValue = o;
                            Type t = GetType(p);
                            TypeConverter? converter = TypeDescriptor.GetConverter(t);
                            // Each date item is normalised first, because a stored date may be
                            // JSON with a relative choice or browser-style text.
                            if (p.DataType == "DateTime")
                            {
                                inputValue = ConvertToValidDateTimeString(inputValue.ToString());
                            }
                            // The type converter turns the trimmed text into the target type; a
                            // conversion failure propagates to the caller.
                            object? currValue = converter.ConvertFromString(inputValue?.ToString()?.Trim() ?? "");
                            list.Add(currValue);
                        }
                    }

                    parameterCollection.Add(p.Name, list);
                }
                else
                {
                    object currValue = null;
                    // Blank or missing text gives a null parameter value.
                    if (string.IsNullOrWhiteSpace(p.ParameterValue) == false)
                    {
                        // Convert input string to DateTime, int, double, etc.
                        string inputValue = p.ParameterValue.Trim();
                        if (p.DataType == "DateTime")
                        {
                            inputValue = ConvertToValidDateTimeString(inputValue);
                        }

                        Type t = GetType(p);
                        TypeConverter? converter = TypeDescriptor.GetConverter(t);
                        currValue = converter.ConvertFromString(inputValue);
                    }

                    parameterCollection.Add(p.Name, currValue);
                }
            }

            // Resolution uses the constructor that takes the cancellation token directly, without
            // a controller.
            Telerik.Reporting.ReportSource reportSource = await new CustomResolver<TKey>(reportsPath, serviceProvider, Logger, cancellationToken).ResolveReport2(reportName, parameterCollection);

            // The current culture is saved and restored in finally, so the calling thread gets its
            // culture back even when RenderReport throws.
            CultureInfo cultureOld = CultureInfo.CurrentCulture;
            Telerik.Reporting.Processing.RenderingResult? result;
            try
            {
                result = reportProcessor.RenderReport(format, reportSource, deviceInfo);
            }
            finally
            {
                CultureInfo.CurrentCulture = cultureOld;
            }
            return result.DocumentBytes;
        }


        public static IList GetParameterValueArray(string ParameterValue)
        {
            // Reads a JSON array of strings such as ["1","2"]. Invalid JSON, null or "null" yields
            // an empty list, so the result is never null.
            IList paramList = null;
            try
            {
                paramList = JsonConvert.DeserializeObject<List<string>>(ParameterValue);
            }
            catch
            {
            }
            if (paramList == null)
            {
                paramList = new List<string>();
            }

            return paramList;
        }


        public static DateTime CalculateDate(Talrenia.TelerikReporting.ViewModels.DateCalculatedValues value)
        {
            // Relative dates count from DateTime.Today, the local date at midnight.
            return CalculateDate(value, DateTime.Today);
        }
        public static DateTime CalculateDate(Talrenia.TelerikReporting.ViewModels.DateCalculatedValues value, DateTime StartingDate)
        {
            DateTime dtCalculated = StartingDate;
            // DayOfWeek counts Sunday as 0, so weeks run Sunday to Saturday. For a Wednesday (3),
            // this week starts 3 days back and ends 3 days ahead. Last week starts 10 days back
            // and ends 4 days back, on the Saturday before this week's Sunday.
            switch (value)
            {
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.Today:
                    dtCalculated = StartingDate;
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.Yesterday:
                    dtCalculated = StartingDate.AddDays(-1);
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfThisWeek:
                    dtCalculated = StartingDate.AddDays(-1 * (int)StartingDate.DayOfWeek);
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfThisWeek:
                    dtCalculated = StartingDate.AddDays(-1 * (int)StartingDate.DayOfWeek + 6);
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfLastWeek:
                    dtCalculated = StartingDate.AddDays(-1 * (int)StartingDate.DayOfWeek - 7);
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfLastWeek:
                    dtCalculated = StartingDate.AddDays(-1 * (int)StartingDate.DayOfWeek - 1);
                    break;
                // Month and year choices build a new date at midnight and drop StartingDate's time
                // of day; day and week choices keep it.
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfThisMonth:
                    dtCalculated = new DateTime(StartingDate.Year, StartingDate.Month, 1);
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfThisMonth:
                    // Moving to the first of next month and back one day gives the right last day
                    // for months of 28 to 31 days.
                    dtCalculated = new DateTime(StartingDate.Year, StartingDate.Month, 1).AddMonths(1).AddDays(-1);
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfLastMonth:
                    dtCalculated = new DateTime(StartingDate.Year, StartingDate.Month, 1).AddMonths(-1);
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfLastMonth:
                    // The day before the first of this month is the last day of last month, across
                    // a year boundary as well.
                    dtCalculated = new DateTime(StartingDate.Year, StartingDate.Month, 1).AddDays(-1);
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfThisYear:
                    dtCalculated = new DateTime(StartingDate.Year, 1, 1);
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfThisYear:
                    // The day before the first of next year is the last day of this year.
                    dtCalculated = new DateTime(StartingDate.Year + 1, 1, 1).AddDays(-1);
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfLastYear:
                    dtCalculated = new DateTime(StartingDate.Year - 1, 1, 1);
                    break;
                case Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfLastYear:
                    dtCalculated = new DateTime(StartingDate.Year, 1, 1).AddDays(-1);
                    break;
            }
            // An enum value not handled above returns StartingDate unchanged.
            return dtCalculated;
        }

        public static List<Talrenia.TelerikReporting.ViewModels.ReportParameterValue> GetDateCalculatedParameterValues()
        {
            // The 14 relative choices, in the same order as CalculateDate's cases; Value is the
            // enum member name and Text is the label shown.
            List<Talrenia.TelerikReporting.ViewModels.ReportParameterValue> values = new List<Talrenia.TelerikReporting.ViewModels.ReportParameterValue>();
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.Today.ToString(), Text = "Today" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.Yesterday.ToString(), Text = "Yesterday" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfThisWeek.ToString(), Text = "First Day of This Week" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfThisWeek.ToString(), Text = "Last Day of This Week" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfLastWeek.ToString(), Text = "First Day of Last Week" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfLastWeek.ToString(), Text = "Last Day of Last Week" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfThisMonth.ToString(), Text = "First Day of This Month" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfThisMonth.ToString(), Text = "Last Day of This Month" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfLastMonth.ToString(), Text = "First Day of Last Month" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfLastMonth.ToString(), Text = "Last Day of Last Month" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfThisYear.ToString(), Text = "First Day of This Year" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfThisYear.ToString(), Text = "Last Day of This Year" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.FirstDayOfLastYear.ToString(), Text = "First Day of Last Year" });
            values.Add(new Talrenia.TelerikReporting.ViewModels.ReportParameterValue() { Value = Talrenia.TelerikReporting.ViewModels.DateCalculatedValues.LastDayOfLastYear.ToString(), Text = "Last Day of Last Year" });
            return values;
        }


        /// <summary>
        /// Delegates to the shared DateCalculations instance, so every caller uses the same
        /// calculator.
        /// </summary>
        public static DateTime CalculateNextRun<TKey>(IReportSubscriptionTelerik<TKey> j) where TKey : struct, IEquatable<TKey>
        {
            return DateCalculations.CalculateNextRun(j);
        }
    }
}
