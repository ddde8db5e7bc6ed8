/*
 * Shows a toast described by a WinRT XmlDocument and returns a bool result.
 */
using Windows.Data.Xml.Dom;

namespace GaldaBex.Boundaries
{
    internal interface IWindowsToasts
    {
        bool Show(XmlDocument xmlToastData);
    }
}
