/*
 * Serves report-management requests against a database of report headers with numbered versions,
 * and uses the reports folder as a second source for the report list. Listing merges header file
 * names with .trdp files in the folder, then filters them by configured exclusions and by the
 * access provider's allowed set. The grid methods page these lists in memory with Kendo. Create,
 * copy, rename, delete and upload go through FindHeaderAsync, FileNameInUseAsync and
 * CreateHeaderAsync. They set the context's user name first, save, and only then notify the access
 * provider with the extension-less report name. Version numbers per header count up from 1, and
 * the highest is treated as the latest.
 */
using System.Threading;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.AspNetCore.Mvc;
using Talrenia.TelerikReporting.Api.Extensions;
using Talrenia.TelerikReporting.Api.ViewModels;
using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.Abstractions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using System.Security.Claims;

namespace Talrenia.TelerikReporting.Api.Helpers;

/// <summary>
/// Common CRUD logic for report headers backed by a <see cref="IReportingDbContext{TKey}"/>.
/// </summary>
public class BaseReportLogic<TKey>(
    IReportingDbContext<TKey> db,
    IReportAccessProvider accessProvider,
    IWebHostEnvironment environment,
    TelerikReportingApiOptions options,
    ILogger<BaseReportLogic<TKey>> logger) : IReportLogic 
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Serves both as the suffix of the folder search pattern and as the suffix NormalizeFileName
    /// forces onto every stored name.
    /// </summary>
    public const string ReportExtension = ".trdp";

    protected IReportingDbContext<TKey> Db { get; } = db;
    protected IReportAccessProvider AccessProvider { get; } = accessProvider;
    protected TelerikReportingApiOptions Options { get; } = options;
    protected ILogger Logger { get; } = logger;

    /// <summary>
    /// Resolved once at construction. An absolute ReportsPath is used as is, and a relative one is
    /// placed under the content root, e.g. "Reports" with root /app gives /app/Reports.
    /// </summary>
    protected string ReportsDirectory { get; } = Path.IsPathRooted(options.ReportsPath)
        ? options.ReportsPath
        : Path.Combine(environment.ContentRootPath, options.ReportsPath);

    /// <summary>Reports present on disk merged with reports known to the database.</summary>
    public virtual async Task<List<ReportListItem>> GetReportListAsync(ClaimsPrincipal user, CancellationToken cancellationToken = default)
    {
        // database-known reports
        var fileNames = (await Db.ReportHeader
            .Where(rh => rh.IncludeInReportIndex && !rh.Deleted)
            .Select(rh => rh.FileName)
            .ToListAsync(cancellationToken))
            .Where(f => !string.IsNullOrEmpty(f));

        // Name drops the extension and is what the exclusion and access checks match on. FullName
        // keeps the stored file name and is what the folder merge compares against.
        var reports = fileNames
            .Select(f => new ReportListItem { Name = Path.GetFileNameWithoutExtension(f)!, FullName = f! })
            .ToList();

        // file-system reports not already known
        if (Directory.Exists(ReportsDirectory))
        {
            // Matching is case-insensitive, so Sales.trdp on disk is skipped when the database
            // already lists sales.trdp.
            var known = reports.Select(r => r.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only the top level of the folder is scanned. Full paths are cut down to bare file
            // names before they are compared with database names.
            reports.AddRange(Directory.GetFiles(ReportsDirectory, "*" + ReportExtension)
                .Select(Path.GetFileName)
                .Where(f => f is not null && !known.Contains(f))
                .Select(f => new ReportListItem { Name = Path.GetFileNameWithoutExtension(f)!, FullName = f! }));
        }

        // A null result means no restriction: allowedSet stays null and every report passes the
        // second filter. An empty list instead hides all reports.
        var allowed = await AccessProvider.GetAllowedReportsAsync(user, cancellationToken);
        var allowedSet = allowed?.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Exclusions are matched against Name using the collection's own Contains, and the result
        // is sorted by Name.
        return reports
            .Where(r => !Options.ExcludedReports.Contains(r.Name))
            .Where(r => allowedSet is null || allowedSet.Contains(r.Name))
            .OrderBy(r => r.Name)
            .ToList();
    }

    /// <summary>The report list as a Kendo grid data source.</summary>
    public virtual async Task<DataSourceResult> GetReportListGridAsync(ClaimsPrincipal user, WebApiDataSourceRequest request, CancellationToken cancellationToken = default)
    {
        var reports = await GetReportListAsync(user, cancellationToken);
        // Paging, sorting and filtering run in memory over the complete filtered list, because
        // GetReportListAsync has already materialized it.
        return await reports.AsEnumerable().ToDataSourceResultAsync(request.ToDataSourceRequest(), cancellationToken);
    }

    /// <summary>All report headers.</summary>
    public virtual async Task<List<ReportHeader>> ListReportHeadersAsync(CancellationToken cancellationToken = default)
    {
        // Loads every header, including ones marked Deleted, and maps each one to a new
        // ReportHeader.
        var headers = await Db.ReportHeader.ToListAsync(cancellationToken);
        return headers.Select(MapHeader<ReportHeader>).ToList();
    }

    /// <summary>Report headers including, for each, its latest version (grid data source).</summary>
    public virtual async Task<DataSourceResult> GetReportHeaderGridAsync(WebApiDataSourceRequest request, CancellationToken cancellationToken = default)
    {
        // Only headers not marked Deleted are loaded. All version rows are fetched separately and
        // reduced to the latest one per header.
        var headers = await Db.ReportHeader.Where(rh => !rh.Deleted).ToListAsync(cancellationToken);
        var latestVersions = await GetLatestVersionsAsync(cancellationToken);
        // Headers with no version row are left out of the grid, because they have no entry in
        // latestVersions.
        var viewModels = headers
            .Where(h => latestVersions.ContainsKey(h.IDReportHeader))
            .Select(h =>
            {
                var vm = MapHeader<ReportHeaderViewModel>(h);
                var latest = latestVersions[h.IDReportHeader];
                vm.Version = latest.Version;
                // The last-edited values come from the newest version's add columns, not from the
                // header's change columns. They stay null when the version entity maps no such
                // columns.
                vm.LastEditedUser = latest.AddUser;
                vm.LastEditedDateTime = latest.AddDate;
                return vm;
            })
            .ToList();
        return await viewModels.ToDataSourceResultAsync(request.ToDataSourceRequest(), cancellationToken);
    }

    /// <summary>A single report header by id, or null if not found.</summary>
    public virtual async Task<ReportHeader?> GetReportHeaderAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // FindHeaderAsync does not filter on Deleted, so a deleted header is still returned by id.
        var header = await FindHeaderAsync(id, cancellationToken);
        return header == null ? null : MapHeader<ReportHeader>(header);
    }

    /// <summary>
    /// Creates a header when IDReportHeader is Guid.Empty; otherwise it updates Description,
    /// IncludeInReportIndex and FileName on the existing header.
    /// </summary>
    public virtual async Task<ReportLogicResult<ReportHeader>> SaveReportHeaderAsync(ReportHeader model, string? userName, CancellationToken cancellationToken = default)
    {
        // Set before any save, so the context already carries the name when SaveChangesAsync runs.
        // A null or empty name leaves the previous value in place.
        SetUserName(userName);

        if (string.IsNullOrWhiteSpace(model.FileName))
        {
            return ReportLogicResult<ReportHeader>.ValidationError(nameof(model.FileName), "File name is required.");
        }

        // Normalized before the uniqueness check, so "Sales" and "Sales.trdp" count as the same
        // name.
        var fileName = NormalizeFileName(model.FileName);

        if (model.IDReportHeader == Guid.Empty)
        {
            if (await FileNameInUseAsync(fileName, excludeId: null, cancellationToken))
            {
                return FileNameInUse(fileName);
            }

            // A new header starts with version 1 holding the blank template. GetBlankReportData
            // returns an empty array, never null, so this version is always written.
            var created = await CreateHeaderAsync(model, fileName, GetBlankReportData(), cancellationToken);
            return ReportLogicResult<ReportHeader>.Ok(MapHeader<ReportHeader>(created));
        }

        var header = await FindHeaderAsync(model.IDReportHeader, cancellationToken);
        if (header == null)
        {
            return ReportLogicResult<ReportHeader>.NotFound();
        }

        var oldFileName = header.FileName;
        // The comparison is ordinal, so a case-only change such as sales.trdp to Sales.trdp counts
        // as a rename and is reported to the access provider.
        var fileNameChanged = !string.Equals(oldFileName, fileName, StringComparison.Ordinal);

        // The name check runs only when the name actually changed, and it excludes this header
        // itself.
        if (fileNameChanged && await FileNameInUseAsync(fileName, excludeId: header.IDReportHeader, cancellationToken))
        {
            return FileNameInUse(fileName);
        }

        ApplyToEntity(model, header);
        header.FileName = fileName;

        await Db.SaveChangesAsync(cancellationToken);

        // The access provider is notified only after the save succeeds, and only when an earlier
        // name existed. Both names are passed without the extension.
        if (fileNameChanged && !string.IsNullOrEmpty(oldFileName))
        {
            await AccessProvider.OnReportRenamedAsync(GetReportName(oldFileName), GetReportName(fileName), cancellationToken);
        }

        return ReportLogicResult<ReportHeader>.Ok(MapHeader<ReportHeader>(header));
    }

    /// <summary>
    /// Soft delete: the header and its versions stay in the database with Deleted set. This frees
    /// the name for FileNameInUseAsync and removes the report from the report list and the header
    /// grid.
    /// </summary>
    public virtual async Task<ReportLogicResult<bool>> DeleteReportHeaderAsync(Guid id, string? userName, CancellationToken cancellationToken = default)
    {
        SetUserName(userName);
        
        var header = await FindHeaderAsync(id, cancellationToken);
        if (header == null)
        {
            // An unknown id is not an error; Ok(false) reports that nothing was deleted. A header
            // already marked Deleted is found again and gives Ok(true).
            return ReportLogicResult<bool>.Ok(false);
        }

        header.Deleted = true;
        await Db.SaveChangesAsync(cancellationToken);

        if (!string.IsNullOrEmpty(header.FileName))
        {
            await AccessProvider.OnReportDeletedAsync(GetReportName(header.FileName), cancellationToken);
        }

        return ReportLogicResult<bool>.Ok(true);
    }

    public virtual async Task<ReportLogicResult<ReportHeader>> CopyReportHeaderAsync(ReportHeader model, string? userName, CancellationToken cancellationToken = default)
    {
        SetUserName(userName);
        
        if (string.IsNullOrWhiteSpace(model.FileName))
        {
            return ReportLogicResult<ReportHeader>.ValidationError(nameof(model.FileName), "File name is required.");
        }

        var fileName = NormalizeFileName(model.FileName);
        // The copy always gets a fresh id, so no header is excluded from the name check.
        if (await FileNameInUseAsync(fileName, excludeId: null, cancellationToken))
        {
            return FileNameInUse(fileName);
        }

        // Copy from the latest version of the source report. The source header id
        // is CopyFromReportHeaderID on a ReportHeaderViewModel, otherwise model.IDReportHeader.
        var sourceId = model is ReportHeaderViewModel vm && vm.CopyFromReportHeaderID != Guid.Empty
            ? vm.CopyFromReportHeaderID
            : model.IDReportHeader;

        // Takes the data of the highest version. If the source has no versions or does not exist,
        // the result is null, and the copy is created without any version, which keeps it out of
        // the header grid.
        var sourceLatest = await Db.ReportVersion
            .Where(rv => rv.ReportHeaderID == sourceId)
            .OrderByDescending(rv => rv.Version)
            .Select(rv => rv.BinaryData)
            .FirstOrDefaultAsync(cancellationToken);

        var created = await CreateHeaderAsync(model, fileName, sourceLatest, cancellationToken);
        return ReportLogicResult<ReportHeader>.Ok(MapHeader<ReportHeader>(created));
    }

    /// <summary>
    /// Data of the latest version of a report, from the database.
    /// Null if the report or any version is missing.
    /// </summary>
    public virtual async Task<ReportFileResult?> DownloadAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var header = await FindHeaderAsync(id, cancellationToken);
        if (header == null)
        {
            return null;
        }

        // The file name comes from the header and the bytes from the highest-numbered version; for
        // example, versions 1, 2 and 3 yield version 3's data.
        var data = await Db.ReportVersion
            .Where(rv => rv.ReportHeaderID == id)
            .OrderByDescending(rv => rv.Version)
            .Select(rv => rv.BinaryData)
            .FirstOrDefaultAsync(cancellationToken);

        return data == null ? null : new ReportFileResult { Data = data, FileName = header.FileName };
    }

    /// <summary>Adds a new version from raw .trdp content.</summary>
    public virtual async Task<ReportLogicResult<ReportUploadResultViewModel>> UploadAsync(Guid id, Stream content, string? fileName, string? userName, CancellationToken cancellationToken = default)
    {
        SetUserName(userName);
        
        var header = await FindHeaderAsync(id, cancellationToken);
        if (header == null)
        {
            return ReportLogicResult<ReportUploadResultViewModel>.NotFound();
        }

        // The whole upload is buffered in memory before its size is checked.
        using var memory = new MemoryStream();
        await content.CopyToAsync(memory, cancellationToken);
        var data = memory.ToArray();
        // Empty content is refused before any rename or version is written.
        if (data.Length == 0)
        {
            return ReportLogicResult<ReportUploadResultViewModel>.Fail("The uploaded file is empty.");
        }

        // Optional rename, with unique-name check (excluding this report).
        string? oldFileName = null, newFileName = null;
        // Path.GetFileName drops a client-supplied directory, then the extension is forced; for
        // example, "reports/Sales.xml" becomes "Sales.trdp".
        var requestedName = string.IsNullOrWhiteSpace(fileName) ? null : NormalizeFileName(Path.GetFileName(fileName));
        // A rename is attempted only when a name was given and it differs ordinally from the
        // current one. The new name is set on the tracked header, so the same save that stores the
        // version also stores the name.
        if (requestedName is not null && !string.Equals(header.FileName, requestedName, StringComparison.Ordinal))
        {
            if (await FileNameInUseAsync(requestedName, excludeId: header.IDReportHeader, cancellationToken))
            {
                return ReportLogicResult<ReportUploadResultViewModel>.Fail($"Filename '{requestedName}' is already in use by another report.");
            }

            oldFileName = header.FileName;
            newFileName = requestedName;
            header.FileName = requestedName;
        }

        // The cast to int? lets MaxAsync return null for a report with no versions, which becomes
        // 0, so the first upload gets version 1. With versions 1 to 4 present, the new version is
        // 5.
        var currentVersion = await Db.ReportVersion
            .Where(rv => rv.ReportHeaderID == id)
            .Select(rv => (int?)rv.Version)
            .MaxAsync(cancellationToken) ?? 0;

        var version = Db.ReportVersion.New();
        version.ReportHeaderID = id;
        version.Version = currentVersion + 1;
        version.BinaryData = data;
        Db.ReportVersion.Add(version);
        await Db.SaveChangesAsync(cancellationToken);

        if (oldFileName is not null && !string.IsNullOrEmpty(oldFileName) &&
            newFileName is not null && !string.IsNullOrEmpty(newFileName))
        {
            // The access provider learns of the rename only after the version and the new name are
            // saved.
            await AccessProvider.OnReportRenamedAsync(GetReportName(oldFileName), GetReportName(newFileName), cancellationToken);
        }

        return ReportLogicResult<ReportUploadResultViewModel>.Ok(new ReportUploadResultViewModel
        {
            Message = "File uploaded successfully",
            Version = version.Version
        });
    }

    /// <summary>
    /// Trims the name and keeps it if it already ends in .trdp, in any case. Otherwise the last
    /// extension and any directory part are dropped before .trdp is appended: " Report.v2.xlsx "
    /// gives "Report.v2.trdp", while "Sales.TRDP" is kept unchanged.
    /// </summary>
    public static string NormalizeFileName(string fileName)
    {
        fileName = fileName.Trim();
        return fileName.EndsWith(ReportExtension, StringComparison.OrdinalIgnoreCase)
            ? fileName
            : Path.GetFileNameWithoutExtension(fileName) + ReportExtension;
    }

    /// <summary>Report base name without extension.</summary>
    public static string GetReportName(string fileName) => Path.GetFileNameWithoutExtension(fileName);

    #region helpers (override as needed)

    protected virtual void SetUserName(string? userName)
    {
        if (!string.IsNullOrEmpty(userName))
        {
            Db.UserName = userName;
        }
    }

    /// <summary>
    /// No Deleted filter is applied here, so every caller also finds headers marked Deleted.
    /// </summary>
    protected virtual Task<IReportHeader<Guid>?> FindHeaderAsync(Guid id, CancellationToken cancellationToken)
        => Db.ReportHeader.FirstOrDefaultAsync(rh => rh.IDReportHeader == id, cancellationToken);

    /// <summary>
    /// Only headers not marked Deleted block a name. The FileName equality runs in the database, so
    /// case sensitivity follows the column's collation. excludeId, when given, skips the header
    /// being renamed.
    /// </summary>
    protected virtual Task<bool> FileNameInUseAsync(string fileName, Guid? excludeId, CancellationToken cancellationToken)
        => Db.ReportHeader.AnyAsync(
            rh => !rh.Deleted && rh.FileName == fileName && (excludeId == null || rh.IDReportHeader != excludeId.Value),
            cancellationToken);

    /// <summary>
    /// Keyed on FileName, the same as the required-name validation error, so both point at the same
    /// field.
    /// </summary>
    protected static ReportLogicResult<ReportHeader> FileNameInUse(string fileName)
        => ReportLogicResult<ReportHeader>.ValidationError(nameof(ReportHeader.FileName), $"{fileName} is the name of a file already in use.");

    /// <summary>
    /// Creates a header and, when data is provided, its first version.
    /// Raises <see cref="IReportAccessProvider.OnReportCreatedAsync"/>.
    /// </summary>
    protected virtual async Task<IReportHeader<Guid>> CreateHeaderAsync(ReportHeader model, string fileName, byte[]? data, CancellationToken cancellationToken)
    {
        // The header and its first version are saved in two separate calls, the header first,
        // because the version refers to its id. If the second save fails, the header remains
        // without a version.
        var header = Db.ReportHeader.New();
        ApplyToEntity(model, header);
        // Any id on the model is replaced, so a copy never reuses its source's id.
        header.IDReportHeader = Guid.NewGuid();
        header.FileName = fileName;
        header.Deleted = false;
        Db.ReportHeader.Add(header);
        await Db.SaveChangesAsync(cancellationToken);

        if (data != null)
        {
            var version = Db.ReportVersion.New();
            version.ReportHeaderID = header.IDReportHeader;
            version.Version = 1;
            version.BinaryData = data;
            Db.ReportVersion.Add(version);
            await Db.SaveChangesAsync(cancellationToken);
        }

        // Raised whether or not a first version was written.
        await AccessProvider.OnReportCreatedAsync(GetReportName(fileName), cancellationToken);

        return header;
    }

    /// <summary>Copies the editable members from the view model onto the entity (FileName handled separately).</summary>
    protected virtual void ApplyToEntity(ReportHeader model, IReportHeader<Guid> entity)
    {
        // A null description is stored as an empty string. FileName is left for the callers, which
        // set the normalized name.
        entity.Description = model.Description ?? string.Empty;
        entity.IncludeInReportIndex = model.IncludeInReportIndex;
    }

    /// <summary>
    /// Audit fields are copied only from the audit interfaces the entity implements. IAudit takes
    /// precedence over IAuditUtc, whose offsets are converted to the server's local time. The
    /// system fields are copied independently of both.
    /// </summary>
    protected virtual T MapHeader<T>(IReportHeader<Guid> entity) where T : ReportHeader, new()
    {
        var header = new T
        {
            IDReportHeader = entity.IDReportHeader,
            FileName = entity.FileName,
            Description = entity.Description,
            IncludeInReportIndex = entity.IncludeInReportIndex,
            Deleted = entity.Deleted
        };

        if (entity is IAudit audit)
        {
            header.AddUser = audit.AddUser;
            header.AddDate = audit.AddDate;
            header.ChangeUser = audit.ChangeUser;
            header.ChangeDate = audit.ChangeDate;
        }
        else if (entity is IAuditUtc auditUtc)
        {
            header.AddUser = auditUtc.AddUser;
            header.AddDate = auditUtc.AddDate?.LocalDateTime;
            header.ChangeUser = auditUtc.ChangeUser;
            header.ChangeDate = auditUtc.ChangeDate?.LocalDateTime;
        }

        if (entity is IAuditSystem auditSystem)
        {
            header.AddSystem = auditSystem.AddSystem;
            header.ChangeSystem = auditSystem.ChangeSystem;
        }

        return header;
    }

    /// <summary>Latest version (version number, author, date) per report header.</summary>
    protected virtual async Task<Dictionary<Guid, LatestVersionInfo>> GetLatestVersionsAsync(CancellationToken cancellationToken)
    {
        // Look up the audit columns in the EF model; AddDate may be DateTime? or DateTimeOffset?.
        var entityType = ((IDbContext)Db).Model.FindEntityType(Db.ReportVersion.GetEntityType());
        // Looked up by name in the EF model, and read below with EF.Property, so the query works
        // whether or not the version type declares these members.
        var addUser = entityType?.FindProperty(nameof(IAudit.AddUser));
        var addDate = entityType?.FindProperty(nameof(IAudit.AddDate));

        List<LatestVersionInfo> versions;
        // The branch is chosen by AddDate's CLR type. DateTime? is projected directly,
        // DateTimeOffset? is converted after loading, and any other type or a missing column gives
        // null user and date.
        if (addUser is not null && addDate is not null && addDate.ClrType == typeof(DateTime?))
        {
            versions = await Db.ReportVersion
                .Select(rv => new LatestVersionInfo(
                    rv.ReportHeaderID,
                    rv.Version,
                    EF.Property<string?>(rv, nameof(IAudit.AddUser)),
                    EF.Property<DateTime?>(rv, nameof(IAudit.AddDate))))
                .ToListAsync(cancellationToken);
        }
        else if (addUser is not null && addDate is not null && addDate.ClrType == typeof(DateTimeOffset?))
        {
            // Offsets are converted to local time in memory after the query, not in SQL.
            versions = (await Db.ReportVersion
                .Select(rv => new
                {
                    rv.ReportHeaderID,
                    rv.Version,
                    AddUser = EF.Property<string?>(rv, nameof(IAudit.AddUser)),
                    AddDate = EF.Property<DateTimeOffset?>(rv, nameof(IAudit.AddDate))
                }).ToListAsync(cancellationToken))
                .Select(v => new LatestVersionInfo(v.ReportHeaderID, v.Version, v.AddUser, v.AddDate?.LocalDateTime))
                .ToList();
        }
        else
        {
            versions = await Db.ReportVersion
                .Select(rv => new LatestVersionInfo(rv.ReportHeaderID, rv.Version, null, null))
                .ToListAsync(cancellationToken);
        }

        // Every version row of every header is loaded and grouped in memory, and the highest
        // Version per header wins; for example, rows 1, 2 and 3 for one header keep row 3's user
        // and date.
        return versions
            .GroupBy(v => v.ReportHeaderID)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(v => v.Version).First());
    }

    /// <summary>Data of the blank report template; empty when the file is missing.</summary>
    protected virtual byte[] GetBlankReportData()
    {
        // BlankReportFileName is resolved inside the reports folder.
        var path = Path.Combine(ReportsDirectory, Options.BlankReportFileName);
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }

        Logger.LogWarning("Blank report template {Path} not found; the new report's first version will be empty.", path);
        // Returns an empty array instead of null, so CreateHeaderAsync still writes a version 1,
        // with no bytes.
        return [];
    }

    /// <summary>
    /// AddDate is always a local DateTime here, whatever the column's type.
    /// </summary>
    protected record LatestVersionInfo(Guid ReportHeaderID, int Version, string? AddUser, DateTime? AddDate);

    #endregion
}
