/*
 * Stand-in for the engine's report packager. A packaged report (.trdp) of this stand-in is the
 * same plain XML that ReportXmlSerializer reads.
 */
using System.Xml;
using Telerik.Reporting.XmlSerialization;

namespace Telerik.Reporting;

public class ReportPackager
{
	public Report Unpackage(Stream stream) => (Report)UnpackageDocument(stream);

	public IReportDocument UnpackageDocument(Stream stream)
	{
		using var reader = XmlReader.Create(stream, new XmlReaderSettings { IgnoreWhitespace = true });
		return (IReportDocument)new ReportXmlSerializer().Deserialize(reader);
	}
}
