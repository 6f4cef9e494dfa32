using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EasySetup.Utils;

public static class SystemUtil
{
    private const uint SC_CLOSE = 0xF060;
    private const uint MF_BYCOMMAND = 0x0;
    private const uint MF_GRAYED = 0x1;
    private const uint MF_ENABLED = 0x0;

    [DllImport("user32.dll")]
    private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

    [DllImport("user32.dll")]
    private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

    /// <summary>
    /// True on a 64-bit Windows, which includes Windows on ARM64.
    /// </summary>
    public static bool Is64Bit => Environment.Is64BitOperatingSystem;

    public static bool IsARM64 => RuntimeInformation.OSArchitecture == Architecture.Arm64;

    /// <summary>
    /// Prepares, but does not start, a process without a shell or window, so that its output can
    /// be redirected.
    /// </summary>
    public static Process CreateProcess(string file, string arguments)
    {
        return new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = file,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
    }

    /// <summary>
    /// Greys out (true) or restores (false) the close button of the main window.
    /// </summary>
    public static void DisableCloseButton(bool disable)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var window = Application.Current.MainWindow;
            if (window == null)
                return;
            var hMenu = GetSystemMenu(new WindowInteropHelper(window).Handle, false);
            if (hMenu != IntPtr.Zero)
                EnableMenuItem(hMenu, SC_CLOSE, MF_BYCOMMAND | (disable ? MF_GRAYED : MF_ENABLED));
        });
    }

    /// <summary>
    /// Expands a compressed package file (a name ending in "_", e.g. "Plug.dl_") with the
    /// Windows expand tool into a temporary folder and returns the expanded file. Any other
    /// file, or one that does not expand, is returned as given.
    /// </summary>
    public static string ExpandFile(string file)
    {
        if (!file.EndsWith("_") || !File.Exists(file))
            return file;
        var targetDir = Path.Combine(Path.GetTempPath(), "Jalrovik", "Expanded");
        Directory.CreateDirectory(targetDir);
        var process = CreateProcess("expand.exe", $"-r \"{file}\" \"{targetDir}\"");
        process.Start();
        process.WaitForExit();
        var expanded = Directory.GetFiles(targetDir, Path.GetFileNameWithoutExtension(file) + ".*")
                                .OrderByDescending(File.GetLastWriteTime)
                                .FirstOrDefault();
        return expanded ?? file;
    }
}
