/*
 * Keeps Telerik report definitions in a database through IReportingDbContext and serves both the
 * definition-storage and the web designer's asset-storage interfaces. Each report is a header row
 * with a Guid key, a file name and a soft-delete flag, and each save adds a version row holding
 * the bytes; reads return the highest version. The asset methods forward to the definition
 * methods, so a resource name or uri is used as a definition id. The synchronous methods block on
 * their async counterparts, and several folder and rename operations throw
 * NotImplementedException.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talrenia.TelerikReporting.Data;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using Telerik.WebReportDesigner.Services;
using Telerik.WebReportDesigner.Services.Models;
using Talrenia.TelerikReporting.Extensions;
using Newtonsoft.Json;

namespace Talrenia.TelerikReporting
{
    public class DbDefinitionStorage<TKey> : IDefinitionStorage, IAssetsStorage
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Shared by every method; tracked changes to headers and versions are written through its
        /// SaveChangesAsync.
        /// </summary>
        public IReportingDbContext<TKey> db { get; }

        public DbDefinitionStorage(IReportingDbContext<TKey> context)
        {
            this.db = context;
        }

        public string BaseDir => "";

        public virtual IEnumerable<string> ListDefinitions()
        {
            // Only live headers are listed, by file name, which is the id the other methods look
            // up.
            var fileNames = db.ReportHeader.Where(r => !r.Deleted).Select(r => r.FileName).ToList();
            return fileNames;
        }

        public byte[] GetDefinition(string definitionId)
        {
            // Blocks until the async lookup completes; a failure surfaces wrapped in an
            // AggregateException.
            return this.GetDefinitionAsync(definitionId).Result;
        }

        public virtual async Task<byte[]> GetDefinitionAsync(string definitionId)
        {
            // The inner join plus descending order makes FirstOrDefault pick the newest version,
            // e.g. versions 1, 2 and 3 give the bytes of 3. The result is null for an unknown or
            // deleted name, or for a header with no versions.
            var result = await (from rh in db.ReportHeader
                                join rv in db.ReportVersion on rh.IDReportHeader equals rv.ReportHeaderID
                                where rh.FileName == definitionId && !rh.Deleted
                                orderby rv.Version descending
                                select rv).FirstOrDefaultAsync();
            return result?.BinaryData;
        }

        public void SaveDefinition(string definitionId, byte[] definition)
        {
            var task = this.SaveDefinitionAsync(definitionId, definition);
            // Blocks until the save finishes; failures surface as an AggregateException.
            Task.WaitAll(task);
        }

        public virtual async Task SaveDefinitionAsync(string definitionId, byte[] definition)
        {
            var definitionGuid = Guid.Empty;
            ReportHeader result;
            // A Guid id only adds a version to an existing live header, and an unknown or deleted
            // Guid returns without saving. Any other string is treated as a file name, and a new
            // header is created if none is live.
            if (Guid.TryParse(definitionId, out definitionGuid))
            {
                result = await db.ReportHeader.FirstOrDefaultAsync(rh => rh.IDReportHeader == definitionGuid  && !rh.Deleted);
                if (result == null)
                {
                    return;
                }
            }
            else
            {
                result = await db.ReportHeader.FirstOrDefaultAsync(rh => rh.FileName == definitionId && !rh.Deleted);
                if (result == null)
                {
                    // A new name gets a new header, whose first version is saved below.
                    result = db.ReportHeader.New();
                    result.IDReportHeader = Guid.NewGuid();
                    result.FileName = definitionId;
                    db.ReportHeader.Add(result);
                }
            }

            // The next number is the highest existing version plus one; a header with no versions
            // gets 1, because the null result becomes 0.
            var reportVersion = await db.ReportVersion.Where(rv => rv.ReportHeaderID == result.IDReportHeader).OrderByDescending(rv => rv.Version).FirstOrDefaultAsync();
            var newReportVersion = db.ReportVersion.New();
            newReportVersion.ReportHeaderID = result.IDReportHeader;
            newReportVersion.Version = (reportVersion?.Version ?? 0) + 1;
            newReportVersion.BinaryData = definition;

            db.ReportVersion.Add(newReportVersion);
            // One call writes the new header, if any, together with its version.
            await db.SaveChangesAsync();
        }

        public void DeleteDefinition(string definitionId)
        {
            var task = this.DeleteDefinitionAsync(definitionId);

            Task.WaitAll(task);
        }

        public virtual async Task DeleteDefinitionAsync(string definitionId)
        {
            var definitionGuid = Guid.Empty;
            // Only the flag changes, so rows stay in the table but listing and lookups skip them.
            // The Guid branch matches a header whether or not it is already deleted, while the
            // name branch matches only a live one.
            if (Guid.TryParse(definitionId, out definitionGuid))
            {
                var result = await db.ReportHeader.Where(rh => rh.IDReportHeader == definitionGuid).FirstOrDefaultAsync();
                if (result != null)
                {
                    result.Deleted = true;
                    await db.SaveChangesAsync();                   
                }

            }                               
            else
            {
                var result = await db.ReportHeader.Where(rh => rh.FileName == definitionId && !rh.Deleted).FirstOrDefaultAsync();
                if (result != null)
                {
                    result.Deleted = true;
                    await db.SaveChangesAsync();
                }
            }
        }

        public virtual Task<ResourceFolderModel> CreateFolderAsync(CreateFolderModel model)
        {
            throw new NotImplementedException();
        }

        public async Task DeleteAsync(string uri)
        {
            await this.DeleteDefinitionAsync(uri);
        }

        public virtual Task DeleteFolderAsync(string uri)
        {
            throw new NotImplementedException();
        }

        public async Task<byte[]> GetAsync(string resourceName)
        {
            return await this.GetDefinitionAsync(resourceName);
        }

        public virtual Task<ResourceFolderModel> GetFolderAsync(string uri)
        {
            // The lookup is synchronous, and a missing folder throws directly from this call
            // instead of returning a faulted task.
            var folderResult = db.ReportFolders.FirstOrDefault(f => f.Uri == uri);
            if (folderResult != null)
            {
                return Task.FromResult(folderResult.ToResourceFolderModel());
            }
            else
            {
                throw new ResourceFolderNotFoundException();

            }

        }

        public virtual Task<IEnumerable<ResourceModelBase>> GetFolderContentsAsync(string uri)
        {
            throw new NotImplementedException();
        }

        public virtual Task<ResourceFileModel> GetModelAsync(string uri)
        {
            // Runs a synchronous lookup of the live header by file name and wraps the converted
            // model in a completed task.
            return Task.FromResult(this.GetDbReportModel(uri).ToResourceFileModel());
        }

        public virtual Task<ResourceFileModel> RenameAsync(RenameResourceModel model)
        {
            throw new NotImplementedException();
        }

        public virtual Task<ResourceFolderModel> RenameFolderAsync(RenameFolderModel model)
        {
            throw new NotImplementedException();
        }

        public virtual async Task<ResourceFileModel> SaveAsync(SaveResourceModel model, byte[] resource)
        {
            await this.SaveDefinitionAsync(model.Name, resource);

            var resourceFileModel = new ResourceFileModel
            {
                FileName = model.Name,
                ParentPath = null
            };
            // Uri is the plain name, so GetAsync and DeleteAsync with this uri reach the same
            // header by file name; ParentPath stays null.
            resourceFileModel.Uri = model.Name;
            // Size in kilobytes as a float, e.g. 2048 bytes gives 2 and 512 gives 0.5.
            resourceFileModel.Size = resource.Length / 1024f;

            return resourceFileModel;

        }

        protected string PrepareResourceUri(string resourceName)
        {
            resourceName = resourceName ?? string.Empty;
            // A null name becomes empty, and forward slashes become backslashes, e.g. "a/b.trdp"
            // becomes "a\b.trdp".
            resourceName = resourceName.Replace("/", @"\");

            return resourceName;
        }

        public virtual IReportHeader<Guid> GetDbReportModel(string uri)
        {

            // Returns null for an empty table; otherwise it returns the first live header with
            // that file name, which is also null when none matches.
            if (db.ReportHeader.Any())
            {
                return db.ReportHeader.FirstOrDefault(r => r.FileName == uri && !r.Deleted);
            }
            else
            {
                return null;
            }
        }

    }
}
