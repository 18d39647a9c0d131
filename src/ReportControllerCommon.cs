/*
 * Keeps two static registries in step with the reporting engine's instance lifecycle: report
 * sources per instance ID inside CustomResolver<TKey>, and ReportBase objects per instance ID in
 * ReportClasses. Each action sets the controller's InstanceId, ParametersOnly and source before
 * calling the base implementation passed in as a delegate, so code run during that call can tell
 * which operation is in progress. CreateInstance and GetParameters work under a temporary ID
 * during the base call and drop it afterwards, and DeleteInstance clears what CreateInstance kept.
 * GetDocumentInfo deletes documents through the engine when their timers run out.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Telerik.Reporting;
using Telerik.Reporting.Services.AspNetCore;
using Telerik.Reporting.Services.Engine;
using Talrenia.Common.Helpers;
using Talrenia.TelerikReporting.Reports;

namespace Talrenia.TelerikReporting;
public class ReportControllerCommon
{
    /// <summary>
    /// Progress objects keyed by instance ID and read by GetProgress; CreateInstance moves entries
    /// from the temporary ID to the engine's ID. Being static, the map is shared by every
    /// controller and request.
    /// </summary>
    internal static ConcurrentDictionary<string, ReportBase> ReportClasses = [];
    /// <summary>
    /// One record per polled document, keyed "clientID|instanceID|documentID". An entry is removed
    /// when the document is ready, on an error, or when its page timer fires.
    /// </summary>
    private static ConcurrentDictionary<string, CancellationTokenSourceRecord> CancellationTokenSources = [];
    /// <summary>
    /// Page is an idle timer that every poll restarts; Render caps the whole render and, when it
    /// fires, cancels Page so there is one cleanup path.
    /// </summary>
    private record CancellationTokenSourceRecord(CancellationTokenSource Page, CancellationTokenSource Render);
    public static IActionResult CreateInstance<TKey>(
        string tempInstanceId, string clientID, ClientReportSource reportSource,
        ICustomResolverController controller,
        Func<string, ClientReportSource, IActionResult> BaseCreateInstance
    )
        where TKey : struct, IEquatable<TKey>
    {
        // Registered under the temporary ID while controller.InstanceId holds that same ID, so
        // code run inside the base call can look the source up by it.
        CustomResolver<TKey>.ReportSources[tempInstanceId] = reportSource;
        try
        {
            controller.ParametersOnly = false;

            controller.InstanceId = tempInstanceId;
            controller.source = Source.CreateInstance;
            var baseResult = BaseCreateInstance(clientID, reportSource);
            // A result other than JsonResult is passed through unchanged; the finally block still
            // drops the temporary entries.
            if (baseResult is not JsonResult res)
            {
                return baseResult;
            }
            // The engine's real instance ID is read by reflection from the JSON payload, and the
            // entries below are re-keyed from the temporary ID to it.
            controller.InstanceId = res.Value.ReflectionGetValue<string>("InstanceId");
            // Together these branches insert or overwrite, so the entry ends up pointing at this
            // request's source.
            if (CustomResolver<TKey>.ReportSources.ContainsKey(controller.InstanceId))
            {
                CustomResolver<TKey>.ReportSources[controller.InstanceId] = reportSource;
            }
            else
            {
                CustomResolver<TKey>.ReportSources.TryAdd(controller.InstanceId, reportSource);
            }
            // A ReportBase created under the temporary ID is carried over, but an existing entry
            // under the real ID is kept.
            if (ReportClasses.ContainsKey(tempInstanceId) &&
                !ReportClasses.ContainsKey(controller.InstanceId)
                )
            {
                ReportClasses[controller.InstanceId] = ReportClasses[tempInstanceId];
            }
            return res;
        }
        finally
        {
            // Runs on every path, exceptions included, so temporary IDs do not stay in either
            // registry.
            CustomResolver<TKey>.ReportSources.TryRemove(tempInstanceId, out _);
            ReportClasses.TryRemove(tempInstanceId, out _);
        }
    }

    public static void DeleteInstance<TKey>(string clientID, string instanceID,
        ICustomResolverController controller,
        Action<string, string> BaseDeleteInstance
    )
        where TKey : struct, IEquatable<TKey>
    {
        controller.InstanceId = instanceID;
        // The base delete runs first; the source's cache and both registries are cleared only if
        // it returns without throwing.
        BaseDeleteInstance(clientID, instanceID);
        if (CustomResolver<TKey>.ReportSources.ContainsKey(controller.InstanceId))
        {
            ReportBaseDataSourceManager<TKey>.ClearCache(CustomResolver<TKey>.ReportSources[controller.InstanceId]);
            CustomResolver<TKey>.ReportSources.TryRemove(controller.InstanceId, out _);
        }
        ReportClasses.TryRemove(controller.InstanceId, out _);
    }

    public static IActionResult CreateDocument(string clientID, string instanceID, CreateDocumentArgs args,
        ICustomResolverController controller,
        Func<string, string, CreateDocumentArgs, IActionResult> BaseCreateDocument
    )
    {
        controller.ParametersOnly = false;

        controller.InstanceId = instanceID;
        controller.source = Source.CreateDocument;
        return BaseCreateDocument(clientID, instanceID, args);
    }

    public static IActionResult GetParameters<TKey>(string clientID, ClientReportSource reportSource,
        ICustomResolverController controller,
        Func<string, ClientReportSource, IActionResult> BaseGetParameters
    )
        where TKey : struct, IEquatable<TKey>
    {
        controller.ParametersOnly = true;

        // A fresh GUID gives each parameter request its own short-lived ID, so concurrent requests
        // for one report use separate registry entries.
        var instanceID = Guid.NewGuid().ToString();
        controller.InstanceId = instanceID;
        controller.source = Source.GetParameters;
        CustomResolver<TKey>.ReportSources[instanceID] = reportSource;
        try
        {
            return BaseGetParameters(clientID, reportSource);
        }
        finally
        {
            // Runs even if the base call throws, and sets ParametersOnly back to false for later
            // actions on the same controller.
            CustomResolver<TKey>.ReportSources.TryRemove(instanceID, out _);
            controller.ParametersOnly = false;
            if (ReportClasses.ContainsKey(instanceID))
            {
                ReportClasses.TryRemove(instanceID, out _);
            }
        }
    }

    public static ReportProgressStatus GetProgress(string instanceID)
    {
        // An unknown instance ID yields an all-zero, not-complete status rather than an error.
        if (ReportClasses.TryGetValue(instanceID, out var rep))
        {
            if (rep.ProgressComplete)
            {
                // A completed entry is dropped a minute later so late polls still see the final
                // status. Each poll that sees it complete schedules its own removal.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromMinutes(1));
                    ReportClasses.TryRemove(instanceID, out _);
                });
            }
            return new ReportProgressStatus
            {
                ProgressPercentage = rep.ProgressPercentage,
                ProgressComplete = rep.ProgressComplete,
                ProgressSpinner = rep.ProgressSpinner,
            };
        }
        return new ReportProgressStatus
        {
            ProgressPercentage = 0,
            ProgressComplete = false,
            ProgressSpinner = false,
        };
    }
    public static IReportEngine ReportEngine(ReportsControllerBase controller)
    {
        // The engine is reached by reflection through the non-public instance property Engine of
        // ReportsControllerBase.
        var property = typeof(ReportsControllerBase)
            .GetProperty("Engine", BindingFlags.NonPublic | BindingFlags.Instance);

        return (IReportEngine)property.GetGetMethod(true).Invoke(controller, null);
    }

    public static IActionResult GetDocumentInfo(
        ReportsControllerBase controller,
        Func<string, string, string, IActionResult> BaseGetDocumentInfo,
        TelerikReportingOptions Options,
        string clientID, string instanceID, string documentID)
    {
        var reportEngine = ReportEngine(controller);

        // Example: client "c1", instance "i1" and document "d1" give the key "c1|i1|d1".
        var cancellationKey = string.Join("|", [clientID, instanceID, documentID]);

        // The first poll for a key builds the timer pair, and later polls only restart the page
        // timer. The document is kept while polls arrive within RenderPageTimeoutSeconds and the
        // render stays within RenderReportTimeoutSeconds.
        CancellationTokenSources.AddOrUpdate(cancellationKey, (key) =>
        {
            CancellationTokenSourceRecord record = null;
            var ctsPage = new CancellationTokenSource();
            ctsPage.CancelAfter(TimeSpan.FromSeconds(Options.RenderPageTimeoutSeconds));
            ctsPage.Token.Register(() =>
            {
                // Only the stored record deletes the document; one that a concurrent first poll
                // made and AddOrUpdate discarded frees only itself.
                if (CancellationTokenSources.TryRemove(KeyValuePair.Create(key, record)))
                {
                    reportEngine?.DeleteDocument(clientID, instanceID, documentID);
                }
                record?.Page.Dispose();
                record?.Render.Dispose();
            });
            var ctsRender = new CancellationTokenSource();
            ctsRender.CancelAfter(TimeSpan.FromSeconds(Options.RenderReportTimeoutSeconds));
            ctsRender.Token.Register(() =>
            {
                ctsPage.Cancel();
            });
            // Assigning record here gives the page callback, which captured the variable, the
            // instance it compares against in TryRemove.
            return record = new CancellationTokenSourceRecord(ctsPage, ctsRender);
        }, (key, current) =>
        {
            // CancelAfter on an existing source restarts its countdown from now.
            current.Page.CancelAfter(TimeSpan.FromSeconds(Options.RenderPageTimeoutSeconds));
            return current;
        });
        try
        {
            var res = BaseGetDocumentInfo(clientID, instanceID, documentID);
            var info = reportEngine.GetDocumentInfo(clientID, instanceID, documentID);
            if (info.DocumentReady)
            {
                // Once the document is ready its timers are removed and disposed before they fire,
                // so this code does not delete the finished document.
                CancellationTokenSources.TryRemove(cancellationKey, out CancellationTokenSourceRecord v);
                v?.Page.Dispose();
                v?.Render.Dispose();
            }
            return res;
        }
        catch (Exception)
        {
            // On an exception the timers are dropped the same way and the exception is rethrown
            // with its original stack.
            CancellationTokenSources.TryRemove(cancellationKey, out CancellationTokenSourceRecord v);
            v?.Page.Dispose();
            v?.Render.Dispose();
            throw;
        }
    }
}
