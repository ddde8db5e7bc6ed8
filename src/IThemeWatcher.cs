/*
 * Raises the parameterless ThemeChanged action when the theme changes.
 */
using System;

namespace GaldaBex
{
    public interface IThemeWatcher
    {
        event Action ThemeChanged;
    }
}
