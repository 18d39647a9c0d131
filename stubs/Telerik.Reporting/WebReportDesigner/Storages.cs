/*
 * Stand-in for the web report designer service's storage contracts and its configuration.
 * IDefinitionStorage keeps report definitions; IAssetsStorage is its resource and folder view.
 * FileSettingsStorage and ResourceStorage keep their files under the folder they are given.
 */
using Telerik.WebReportDesigner.Services.Models;

namespace Telerik.WebReportDesigner.Services;

public interface IDefinitionStorage
{
	string BaseDir { get; }

	IEnumerable<string> ListDefinitions();

	byte[] GetDefinition(string definitionId);

	void SaveDefinition(string definitionId, byte[] definition);

	void DeleteDefinition(string definitionId);
}

public interface IAssetsStorage
{
	Task<ResourceFolderModel> CreateFolderAsync(CreateFolderModel model);

	Task DeleteAsync(string uri);

	Task DeleteFolderAsync(string uri);

	Task<byte[]> GetAsync(string resourceName);

	Task<ResourceFolderModel> GetFolderAsync(string uri);

	Task<IEnumerable<ResourceModelBase>> GetFolderContentsAsync(string uri);

	Task<ResourceFileModel> GetModelAsync(string uri);

	Task<ResourceFileModel> RenameAsync(RenameResourceModel model);

	Task<ResourceFolderModel> RenameFolderAsync(RenameFolderModel model);

	Task<ResourceFileModel> SaveAsync(SaveResourceModel model, byte[] resource);
}

public class ResourceFolderNotFoundException : Exception
{
}

public interface ISettingsStorage
{
}

public interface IResourceStorage
{
}

public class FileSettingsStorage : ISettingsStorage
{
	public FileSettingsStorage(string path)
	{
		Directory.CreateDirectory(path);
	}
}

public class ResourceStorage : IResourceStorage
{
	public ResourceStorage(string path)
	{
		Directory.CreateDirectory(path);
	}
}

public interface IReportDesignerServiceConfiguration
{
	IDefinitionStorage DefinitionStorage { get; }

	IResourceStorage ResourceStorage { get; }

	ISettingsStorage SettingsStorage { get; }
}

public class ReportDesignerServiceConfiguration : IReportDesignerServiceConfiguration
{
	public IDefinitionStorage DefinitionStorage { get; set; }

	public IResourceStorage ResourceStorage { get; set; }

	public ISettingsStorage SettingsStorage { get; set; }
}
