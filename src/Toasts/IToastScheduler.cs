/*
 * A scheduler with a Start/Stop lifecycle that accepts ToastData and returns whether scheduling
 * succeeded.
 */
namespace GaldaBex.Toasts
{
    internal interface IToastScheduler
    {
        void Start();

        void Stop();

        bool Schedule(ToastData toastData);
    }
}
