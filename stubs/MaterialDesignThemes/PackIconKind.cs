// Stand-in for MaterialDesignThemes' PackIconKind (package not served here): only the kinds the programs name.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    Search,
    CloseCircleOutline,
}
