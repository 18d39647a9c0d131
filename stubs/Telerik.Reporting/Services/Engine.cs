/*
 * Stand-in for the REST service's engine contracts: the cache compressor, and the engine that
 * keeps rendered documents.
 */
namespace Telerik.Reporting.Services.Engine;

public interface ICompressor
{
	string EncodingType { get; }

	void Compress(Stream source, Stream destination);

	void Decompress(Stream source, Stream destination);
}

public interface IReportEngine
{
	DocumentInfo GetDocumentInfo(string clientID, string instanceID, string documentID);

	void DeleteDocument(string clientID, string instanceID, string documentID);
}

public class DocumentInfo
{
	public bool DocumentReady { get; init; }

	public int PageCount { get; init; }
}
