/*
 * Stand-in for the web report designer service's resource models.
 */
namespace Telerik.WebReportDesigner.Services.Models;

public abstract class ResourceModelBase
{
	public string Name { get; set; }

	public string Uri { get; set; }
}

public class ResourceFolderModel : ResourceModelBase
{
}

public class ResourceFileModel : ResourceModelBase
{
	public string FileName { get; set; }

	public string ParentPath { get; set; }

	/// <summary>Size in kilobytes.</summary>
	public float Size { get; set; }
}

public class SaveResourceModel
{
	public string Name { get; set; }
}

public class CreateFolderModel
{
}

public class RenameResourceModel
{
}

public class RenameFolderModel
{
}
