/*
 * Maps the stored report folders and headers onto the designer's resource models.
 */
using Talrenia.TelerikReporting.Data;
using Telerik.WebReportDesigner.Services.Models;

namespace Talrenia.TelerikReporting.Extensions;

public static class ResourceModelExtensions
{
	public static ResourceFolderModel ToResourceFolderModel(this ReportFolder folder)
	{
		return new ResourceFolderModel { Name = folder.Name, Uri = folder.Uri };
	}

	/// <summary>
	/// The Uri is the header's id, which the designer passes back to save or delete the report;
	/// a null header gives null.
	/// </summary>
	public static ResourceFileModel ToResourceFileModel(this IReportHeader<Guid> header)
	{
		if (header == null)
		{
			return null;
		}

		return new ResourceFileModel { Name = header.FileName, FileName = header.FileName, Uri = header.IDReportHeader.ToString() };
	}
}
