using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Buffer.App;

/// Applies the light or dark theme by swapping the brush resources the XAML
/// binds to.
static class ThemeManager
{
    /// <summary>True while the dark theme is the one in effect.</summary>
    internal static bool IsDark { get; private set; }

    // DWMWA_USE_IMMERSIVE_DARK_MODE. Only the caption is recoloured; the XAML
    // keeps its own brushes.
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Recolours one window's title bar to match the current theme.
    /// </summary>
    /// <param name="window">A window that has already been shown.</param>
    internal static void ApplyCaption(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // The handle is zero until the window has a native source, so there is nothing to recolour
        // yet.
        if (handle == 0)
            return;
        var dark = IsDark ? 1 : 0;
        DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
    }

    // Design tokens for both themes. Order matches the resource names below.
    private static readonly string[] Light =
        ["#F9FAFC", "#FFFFFF", "#262934", "#737887", "#E6E8EF", "#F0F2F7", "#F0F1FF", "#5C64D9", "#2D7C55"];
    private static readonly string[] Dark =
        ["#202126", "#292A30", "#EEF0F6", "#A4A8B5", "#3B3D47", "#33353F", "#35374D", "#696EE8", "#7BC9A1"];

    private static readonly string[] Keys =
    [
        "WindowBrush", "PanelBrush", "TextBrush", "MutedBrush", "LineBrush",
        "SoftBrush", "SelectedBrush", "AccentBrush", "SavedBrush",
    ];

    internal static void Apply(string theme)
    {
        // Any value other than "dark" or "light" follows the system setting, which gives dark only
        // when Windows reports apps are not light.
        var dark = theme == "dark" || (theme != "light" && IsSystemLight() == false);
        IsDark = dark;
        var palette = dark ? Dark : Light;
        // Keys, Light and Dark are read at the same index, so all three must keep the same length
        // and order.
        for (var i = 0; i < Keys.Length; ++i)
            Application.Current.Resources[Keys[i]] =
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(palette[i])!);
    }

    /// <summary>
    /// Reads the Windows app-theme key; light is the default when it is absent.
    /// </summary>
    private static bool IsSystemLight()
    {
        try
        {
            // A missing value yields the default 1, a missing key yields null, and a non-integer
            // value fails the pattern; all of these count as light, so only a stored 0 means dark.
            return Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1) is not int flag
                || flag != 0;
        }
        catch (SecurityException)
        {
            // When the key cannot be read, fall back to light.
            return true;
        }
    }
}
