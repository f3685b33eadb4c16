/*
 * Ties the app into the Windows shell. Initialize gives the process an explicit AppUserModelID so
 * its windows group under it on the taskbar. Attach gives a window without an icon the app's logo,
 * and ReadState reports back, for the package self-check, the ID Windows holds for the process and
 * whether the window carries an icon.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Jalvavel.Subtitle;

public static class DesktopShell
{
    private static ImageSource? icon;

    /// <summary>
    /// Built on first use, because the pack URI only resolves once the WPF application exists. It
    /// is frozen so any thread may read it.
    /// </summary>
    public static ImageSource WindowIcon => icon ??= LoadIcon();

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

    private static BitmapImage LoadIcon()
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri("pack://application:,,,/Assets/Logo.png");
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [DllImport("shell32.dll")]
    private static extern int GetCurrentProcessExplicitAppUserModelID(out IntPtr appId);
}
