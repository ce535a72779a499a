// Stand-in for the workspace host's library: the media library provider's actions and models.
namespace Dorravel.Workspace.Abstractions.Providers.Media;

public class MediaActions
{
    public string UploadMedia => "HWS_PROVIDER_MEDIA_UPLOAD_MEDIA";
    public string Download => "HWS_PROVIDER_MEDIA_DOWNLOAD";
    public string GetMediaUrlById => "HWS_PROVIDER_MEDIA_GET_MEDIA_URL_BY_ID";
    public string DeleteMedia => "HWS_PROVIDER_MEDIA_DELETE_MEDIA";
}

public static class MediaActionsExtension
{
    public static MediaActions Media(this ProviderActions actions) => new();
}

public class GetMediaByIdModel
{
    public Guid Id { get; set; }
}

public class DownloadMediaModel
{
    public Guid Id { get; set; }
}

public class GetMediaUrlByIdModel
{
    public Guid Id { get; set; }
}

public class DeleteMediaModel
{
    public Guid Id { get; set; }
}

/// <summary>A file answered by a provider, inline or by address.</summary>
public class FileContentResult
{
    public byte[]? BytesResult { get; set; }
    public string? UrlResult { get; set; }
}
