/*
 * Request shapes holding a brand kit id, one also holding a name.
 */
namespace Dorravel.Workspace.App.VideoStudio.Models;

public class BrandKitIdModel
{
    public string? BrandKitId { get; set; }
}

public class DuplicateBrandKitModel
{
    public string? BrandKitId { get; set; }
    public string? Name { get; set; }
}
