/*
 * Shows a toast from ToastData and returns a bool result.
 */
using Windows.Data.Xml.Dom;

namespace GaldaBex.Toasts
{
    internal interface IToastNotificationCreator
    {
        bool ShowToast(ToastData toastData);
    }
}
