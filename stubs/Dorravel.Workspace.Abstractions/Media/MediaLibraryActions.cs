// Stand-in for the workspace host's library: the media library's folder and lookup action names,
// which components name by their text.
namespace Dorravel.Workspace.Abstractions.Media;

public static class MediaLibraryActions
{
    public const string GetFolders = "HWS_PROVIDER_MEDIA_GET_FOLDERS";
    public const string CreateFolder = "HWS_PROVIDER_MEDIA_CREATE_FOLDER";
    public const string GetMediaById = "HWS_PROVIDER_MEDIA_GET_MEDIA_BY_ID";
}
