using System;
using System.ComponentModel;
using EasySetup.Localization;

namespace EasySetup.Models;

/// <summary>
/// A Description read from the localized strings by key, in the current UI culture.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class LocalizedDescriptionAttribute : DescriptionAttribute
{
    private readonly string _resourceKey;

    public LocalizedDescriptionAttribute(string resourceKey)
    {
        _resourceKey = resourceKey;
    }

    public override string Description => Resource.ResourceManager.GetString(_resourceKey, Resource.Culture) ?? _resourceKey;
}
