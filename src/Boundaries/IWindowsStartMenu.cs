/*
 * Creates, deletes and updates the icon of Start menu shortcuts identified by name; creating and
 * updating take the same target, arguments, icon, AppUserModelID and activator Guid.
 */
using System;

namespace GaldaBex.Boundaries
{
    internal interface IWindowsStartMenu
    {
        bool CreateStartMenuShortcut(string appExePath, string arguments, string shortcutName, string iconPath, string appUserModelID, Guid activatorGuid);

        void DeleteStartMenuShortcut(string shortcutName);

        bool UpdateShortcutIcon(string appExePath, string arguments, string shortcutName, string iconPath, string appUserModelID, Guid activatorGuid);
    }
}
