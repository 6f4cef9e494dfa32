using System;

namespace EasySetup.Models;

/// <summary>
/// The DAM server that models and components are read from. The folders are set relative to
/// Address (an absolute URL is kept as it is) and read as full URLs.
/// </summary>
public class DAMServer
{
    private string _imagesFolder = "images";
    private string _componentsFolder = "components";

    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    public string ImagesFolder
    {
        get => ToUrl(_imagesFolder);
        set => _imagesFolder = value;
    }

    public string ComponentsFolder
    {
        get => ToUrl(_componentsFolder);
        set => _componentsFolder = value;
    }

    private string ToUrl(string folder)
    {
        if (Uri.IsWellFormedUriString(folder, UriKind.Absolute) || string.IsNullOrEmpty(Address))
            return folder;
        return Address.TrimEnd('/') + "/" + folder.Trim('/');
    }
}
