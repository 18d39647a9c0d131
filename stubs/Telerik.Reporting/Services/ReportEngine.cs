/*
 * Stand-in for the REST service's engine. It keeps clients, report instances (report name and
 * parameter values) and rendered documents in the configured IStorage, under keys that start with
 * the HostAppId. Report sources come from the configured resolver, and documents are rendered at
 * once by ReportProcessor and stored through the configured compressor.
 */
using System.Collections;
using Newtonsoft.Json;
using Telerik.Reporting.Cache.Interfaces;
using Telerik.Reporting.Processing;
using Telerik.Reporting.Services.AspNetCore;

namespace Telerik.Reporting.Services.Engine;

internal class ReportEngine : IReportEngine
{
	private readonly IReportServiceConfiguration configuration;

	public ReportEngine(IReportServiceConfiguration configuration)
	{
		this.configuration = configuration;
	}

	private IStorage Storage => configuration.Storage;

	private string Key(params string[] parts) => string.Join(":", [configuration.HostAppId, .. parts]);

	public string RegisterClient()
	{
		var clientID = Guid.NewGuid().ToString("N");
		Storage.AddInSet(Key("clients"), clientID);
		return clientID;
	}

	public IEnumerable<object> GetParameters(ClientReportSource reportSource)
	{
		var report = configuration.ReportSourceResolver
			.Resolve(reportSource.Report, OperationOrigin.ResolveReportParameters, reportSource.ParameterValues).LoadReport();
		return report.ReportParameters.Select(p => new
		{
			p.Name,
			Value = reportSource.ParameterValues.TryGetValue(p.Name, out var value) ? value : p.Value,
			AvailableValues = (p.AvailableValues.DataSource as ObjectDataSource)?.DataSource
		}).ToList();
	}

	public string CreateInstance(string clientID, ClientReportSource reportSource)
	{
		configuration.ReportSourceResolver.Resolve(reportSource.Report, OperationOrigin.CreateReportInstance, reportSource.ParameterValues);
		var instanceID = Guid.NewGuid().ToString("N");
		Storage.SetString(Key("instance", instanceID), JsonConvert.SerializeObject(reportSource));
		Storage.AddInSet(Key("client", clientID), instanceID);
		return instanceID;
	}

	public void DeleteInstance(string clientID, string instanceID)
	{
		var documents = Key("instance", instanceID, "documents");
		foreach (var documentID in Storage.GetAllMembersInSet(documents).ToList())
		{
			Storage.Delete(Key("document", documentID));
		}

		Storage.DeleteSet(documents);
		Storage.Delete(Key("instance", instanceID));
		Storage.DeleteInSet(Key("client", clientID), instanceID);
	}

	/// <summary>
	/// Unlike the library, which renders in the background, this stub renders the whole document
	/// before returning its id.
	/// </summary>
	public string CreateDocument(string clientID, string instanceID, CreateDocumentArgs args)
	{
		var instance = Storage.GetString(Key("instance", instanceID)) ?? throw new InvalidOperationException($"Report instance '{instanceID}' was not found.");
		var reportSource = JsonConvert.DeserializeObject<ClientReportSource>(instance);
		var source = configuration.ReportSourceResolver.Resolve(reportSource.Report, OperationOrigin.GenerateReportDocument, reportSource.ParameterValues);
		source.Parameters.AddRange(reportSource.ParameterValues.Select(p => new Parameter { Name = p.Key, Value = p.Value }));
		var result = new ReportProcessor().RenderReport(args.Format, source, new Hashtable());

		using var compressed = new MemoryStream();
		configuration.CacheCompressor.Compress(new MemoryStream(result.DocumentBytes), compressed);
		var documentID = Guid.NewGuid().ToString("N");
		Storage.SetBytes(Key("document", documentID), compressed.ToArray());
		Storage.AddInSet(Key("instance", instanceID, "documents"), documentID);
		return documentID;
	}

	/// <summary>
	/// A stored document is always reported ready with PageCount 1. The library's engine reports
	/// progress and the real page count while rendering.
	/// </summary>
	public DocumentInfo GetDocumentInfo(string clientID, string instanceID, string documentID)
		=> Storage.Exists(Key("document", documentID))
			? new DocumentInfo { DocumentReady = true, PageCount = 1 }
			: throw new InvalidOperationException($"Document '{documentID}' was not found.");

	public byte[] GetDocument(string clientID, string instanceID, string documentID)
	{
		var stored = Storage.GetBytes(Key("document", documentID)) ?? throw new InvalidOperationException($"Document '{documentID}' was not found.");
		using var document = new MemoryStream();
		configuration.CacheCompressor.Decompress(new MemoryStream(stored), document);
		return document.ToArray();
	}

	public void DeleteDocument(string clientID, string instanceID, string documentID)
	{
		Storage.Delete(Key("document", documentID));
		Storage.DeleteInSet(Key("instance", instanceID, "documents"), documentID);
	}
}
