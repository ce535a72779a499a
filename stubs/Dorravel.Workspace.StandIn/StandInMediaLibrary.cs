// Stand-in for the workspace host's media library: folders and files in memory, each file
// served at an http address under the base URL the host is given.
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Media;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using static Dorravel.Workspace.StandIn.Answers;

namespace Dorravel.Workspace.StandIn;

public class StandInMediaLibrary
{
    public sealed record Item(Guid Id, string FileName, string Title, Guid? FolderId, string Visibility, string MimeType, byte[] Bytes, Guid? CreatedBy);

    private sealed record Folder(Guid Id, string Name, Guid? ParentId);

    private readonly object _gate = new();
    private readonly List<Folder> _folders = new();
    private readonly Dictionary<Guid, Item> _items = new();
    private readonly string _baseUrl;

    public StandInMediaLibrary(string baseUrl) => _baseUrl = baseUrl.TrimEnd('/');

    public Item? Find(Guid id)
    {
        lock (_gate) return _items.GetValueOrDefault(id);
    }

    public APIResult GetFolders(Dictionary<string, object?> data)
    {
        var parent = ParseGuid(data.GetValueOrDefault("ParentId"));
        var all = data.GetValueOrDefault("All") is true;
        lock (_gate)
            return Done(_folders.Where(folder => all || folder.ParentId == parent).Select(FolderRow).ToList());
    }

    public APIResult CreateFolder(Dictionary<string, object?> data)
    {
        var name = data.GetValueOrDefault("Name")?.ToString();
        if (string.IsNullOrWhiteSpace(name)) return Refused("MEDIA_NOT_FOUND", "Name");
        var folder = new Folder(Guid.NewGuid(), name.Trim(), ParseGuid(data.GetValueOrDefault("ParentId")));
        lock (_gate) _folders.Add(folder);
        return Done(FolderRow(folder));
    }

    public APIResult Upload(IFormFile? file, Dictionary<string, object?> data, Guid? userId)
    {
        if (file == null || file.Length == 0) return Refused("MEDIA_NOT_FOUND", "FormFile");
        using var stream = new MemoryStream();
        file.CopyTo(stream);
        var fileName = data.GetValueOrDefault("FileName")?.ToString() ?? file.FileName;
        var mimeType = !string.IsNullOrWhiteSpace(file.ContentType) ? file.ContentType
            : new FileExtensionContentTypeProvider().TryGetContentType(fileName, out var byName) ? byName : "application/octet-stream";
        var item = new Item(Guid.NewGuid(), fileName, data.GetValueOrDefault("Title")?.ToString() ?? fileName,
            ParseGuid(data.GetValueOrDefault("FolderId")), data.GetValueOrDefault("Visibility")?.ToString() ?? "Private",
            mimeType, stream.ToArray(), userId);
        lock (_gate) _items[item.Id] = item;
        return Done(item.Id);
    }

    /// <summary>A one-row list, or an empty one for an unknown id.</summary>
    public APIResult GetById(Guid id)
    {
        var item = Find(id);
        var rows = new List<Dictionary<string, object?>>();
        if (item != null)
            rows.Add(new()
            {
                ["Id"] = item.Id, ["Name"] = item.Title, ["FileName"] = item.FileName, ["MimeType"] = item.MimeType,
                ["Size"] = item.Bytes.Length, ["Visibility"] = item.Visibility, ["CreatedBy"] = item.CreatedBy,
            });
        return Done(rows);
    }

    public APIResult Download(Guid id) => Find(id) is { } item ? Done(new FileContentResult { BytesResult = item.Bytes }) : Refused("MEDIA_NOT_FOUND", id.ToString());

    public APIResult Url(Guid id) => Find(id) is null ? Refused("MEDIA_NOT_FOUND", id.ToString()) : Done($"{_baseUrl}/media/{id}");

    public APIResult Delete(Guid id)
    {
        lock (_gate) return _items.Remove(id) ? Done(id) : Refused("MEDIA_NOT_FOUND", id.ToString());
    }

    private static Dictionary<string, object?> FolderRow(Folder folder) => new() { ["Id"] = folder.Id, ["Name"] = folder.Name, ["ParentId"] = folder.ParentId };

    private static Guid? ParseGuid(object? value) => Guid.TryParse(value?.ToString(), out var id) ? id : null;
}
