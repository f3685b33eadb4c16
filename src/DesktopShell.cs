/*
 * Ties the app into the Windows shell. Initialize gives the process an explicit AppUserModelID so
 * its windows group under it on the taskbar. Attach gives a window without an icon the app's logo,
 * and ReadState reports back, for the package self-check, the ID Windows holds for the process and
 * whether the window carries an icon.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Jalvavel.Subtitle;

public static class DesktopShell
{
    /// <summary>
    /// The application's AppIcon resource, the same logo the login window shows beside its title.
    /// </summary>
    public static ImageSource WindowIcon => (ImageSource)Application.Current.FindResource("AppIcon");

    /// <summary>
    /// The returned HRESULT is not checked: ReadState reports the ID that Windows actually holds.
    /// </summary>
    public static void Initialize(string appId) => SetCurrentProcessExplicitAppUserModelID(appId);

    public static void Attach(Window window)
    {
        if (window.Icon is null) window.Icon = WindowIcon;
    }

    public static object ReadState(Window window)
    {
        string? appId = null;
        if (GetCurrentProcessExplicitAppUserModelID(out var buffer) >= 0)
        {
            // The shell allocates the string, so it must be released with CoTaskMemFree.
            try { appId = Marshal.PtrToStringUni(buffer); }
            finally { Marshal.FreeCoTaskMem(buffer); }
        }
        return new { appUserModelId = appId, windowIcon = window.Icon is not null };
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [DllImport("shell32.dll")]
    private static extern int GetCurrentProcessExplicitAppUserModelID(out IntPtr appId);
}
