/*
 * Each timer tick pulls the pushed list through PushToastDownloader and keeps the entries whose
 * vendors share an ID with the app's vendors and whose date range covers today. Each survivor is
 * mapped to a ToastData for the scheduler. The tick handler is attached in the constructor, but
 * nothing runs until Start begins the timer.
 */
using System;
using System.Collections.Generic;
using GaldaBex.Boundaries;
using System.Linq;

namespace GaldaBex.Toasts
{
    /// <summary>
    /// Downloads pushed messages on a timer, right away and then every 24 hours, or every minute
    /// when CYRELIN_FAST_HEARTBEAT is exactly "TRUE", and schedules those that match a local
    /// vendor and the current date.
    /// </summary>
    sealed class PushToastProvider : IDisposable
    {
        private IAppContext _appCtx;
        private PushToastDownloader _downloader;
        private ITimer _schedulerTimer;
        private IToastScheduler _toastScheduler;

        public PushToastProvider(IAppContext appCtx, ITimer timer, IHttpClient httpClient, IToastScheduler toastScheduler)
        {
            _appCtx = appCtx;
            _schedulerTimer = timer;
            _downloader = new PushToastDownloader(httpClient);
            _toastScheduler = toastScheduler;
            // The handler is subscribed once here and never removed, so calling Stop and then
            // Start resumes the same handler.
            _schedulerTimer.Tick += OnSchedulerTimer;
        }

        public void Dispose()
        {
            Stop();
        }

        public void Start()
        {
            var period = GetSchedulerPeriod();
            _schedulerTimer.Start(TimeSpan.Zero, period);
        }

        private static TimeSpan GetSchedulerPeriod()
        {
            var envVar = Environment.GetEnvironmentVariable("CYRELIN_FAST_HEARTBEAT");
            if (envVar == "TRUE")
            {
                //1min
                return new TimeSpan(0, 1, 0);
            }
            else
            {
                //24h
                return new TimeSpan(24, 0, 0);
            }
        }

        public void Stop()
        {
            _schedulerTimer.Stop();
        }

        /// <summary>
        /// Async void: an exception from the download is not returned to the timer, so it ends the
        /// tick here and the next tick tries again.
        /// </summary>
        private async void OnSchedulerTimer()
        {
            try
            {
                var pushToastData = await _downloader.GetToastDataAsync().ConfigureAwait(false);
                foreach (var pushToast in FilterToastsByVendor(pushToastData))
                {
                    if (IsTimely(pushToast))
                    {
                        ShowPushToast(pushToast);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private IEnumerable<PushToastData> FilterToastsByVendor(IEnumerable<PushToastData> pushToasts)
        {
            // Vendor IDs are matched ignoring case, so "abc" and "ABC" count as the same vendor. A
            // toast with an empty vendor list never passes.
            return pushToasts.Where(td => _appCtx.VendorIds.Intersect(td.TargetVendors, StringComparer.OrdinalIgnoreCase).Any());
        }

        private void ShowPushToast(PushToastData pushToastData)
        {
            // Format "N" gives 32 hex digits with no hyphens, and this string serves as both the
            // toast ID and the analytics ID.
            var uuid = pushToastData.UUID.ToString("N").ToLowerInvariant();
            // IgnoreHistory is not set here, so whether a toast reappears after the next download
            // depends on the scheduler's history check of this ID. DismissText is null, and the
            // result of Schedule is ignored.
            var toastData = new ToastData()
            {
                ID = uuid,
                AnalyticID = uuid,
                Title = pushToastData.Title,
                Message = pushToastData.Body,
                ActionButtonText = pushToastData.ButtonText,
                ActionButtonURL = pushToastData.Url,
                LaunchActionURL = pushToastData.Url,
                LogoPath = _appCtx.LogoPath,
                ImagePath = pushToastData.ImagePath,
                ActionButtonID = "push_notification_button",
                LaunchActionID = "push_notification_launch",
                DismissText = null
            };
            _toastScheduler.Schedule(toastData);
        }

        private static bool IsTimely(PushToastData selectedPushToast)
        {
            // Today is midnight of the current date, and the stored times are not truncated. A
            // StartDate at 09:00 today is later than midnight, so that toast waits for a tick on a
            // later day, while an EndDate of today at 00:00 still passes.
            var now = DateTime.Today;
            return selectedPushToast.StartDate <= now && selectedPushToast.EndDate >= now;
        }
    }
}
