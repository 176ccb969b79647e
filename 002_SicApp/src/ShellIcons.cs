/*
 * What the Windows shell shows: whether its menus are drawn light, from the personalization
 * setting that apps follow. Windows starts light, so a missing value counts as light.
 */
using Microsoft.Win32;

namespace Sic.App;

internal static class ShellIcons
{
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    internal static bool LightMenus()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Personalize);
        return key?.GetValue("AppsUseLightTheme") is not int light || light != 0;
    }
}
