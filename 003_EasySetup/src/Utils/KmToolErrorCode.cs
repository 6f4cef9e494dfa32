namespace EasySetup.Utils;

/// <summary>
/// Result codes of the install tool's commands. Only 0 (success) is known; the value of
/// EasySetupSuccessPluginEnabled is not in the repo and is chosen here.
/// </summary>
public enum KmToolErrorCode
{
    Success = 0,
    EasySetupSuccessPluginEnabled = 1
}
