/*
 * Records the ids of toasts shown and answers whether an id has been shown before.
 */
namespace GaldaBex.Toasts
{
    internal interface IToastHistory
    {
        void RememberShown(string toastId);

        bool HasShown(string toastId);
    }
}
