/*
 * Holds the settings for one resolver run: an instance id set to a fresh GUID string, the
 * requested source kind (document creation by default), a cancellation token, a parameters-only
 * flag and the resolver.
 */
using Telerik.Reporting.Services;
using Telerik.Reporting.Services.AspNetCore;
using Telerik.Reporting.Services.Engine;

namespace Talrenia.TelerikReporting;

public class CustomResolverController : ICustomResolverController
{
    public string InstanceId { get; set; } = Guid.NewGuid().ToString();

    public Source source { get; set; } = Source.CreateDocument;
    public CancellationToken CancellationToken { get; set; }
    public bool ParametersOnly { get; set; }
    public ICustomResolver resolver { get; set; }
}
