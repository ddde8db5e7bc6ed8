/*
 * Queues toasts in memory and shows at most one per timer tick: the first tick comes five seconds
 * after start, then one every minute, and ticks pause while the session is locked. A named system
 * mutex guards every check-and-update against the shared toast history, so processes using the
 * same name do not race. Enqueueing waits for the mutex indefinitely, while showing tries it only
 * once. A toast already in the history is refused at enqueue unless IgnoreHistory is set, and it
 * is dropped instead of shown if it appears there later.
 */
using System;
using GaldaBex.Boundaries;
using System.Collections.Concurrent;
using System.Threading;

namespace GaldaBex.Toasts
{
    sealed class ToastScheduler : IToastScheduler, IDisposable
    {
        private ConcurrentQueue<ToastData> _toastQueue;
        private readonly IProcessManager _procManager;
        private ITimer _timer;
        private IToastNotificationCreator _notifCreator;
        private readonly TimeSpan _period;
        private readonly TimeSpan _startDelay;
        private readonly IFilesystem _filesystem;
        private readonly IUserSessionEvents _userSessionEvents;
        private string _historyFileMutexName = "{78D6B18F-53E1-4326-A495-D489FF2F3E1E}";
        private readonly IToastHistory _toastHistory;

        public ToastScheduler(IProcessManager procManager, ITimer timer, IFilesystem filesystem,
            IUserSessionEvents userSessionEvents, IToastNotificationCreator notifCreator, IToastHistory toastHistory)
        {
            _notifCreator = notifCreator;
            _procManager = procManager;
            _timer = timer;
            _filesystem = filesystem;
            _toastQueue = new ConcurrentQueue<ToastData>();
            _period = new TimeSpan(0, 1, 0);
            _userSessionEvents = userSessionEvents;
            _toastHistory = toastHistory;
            _startDelay = new TimeSpan(0, 0, 5);
            _timer.Tick += OnSchedulerTimer;
        }

        public void Dispose()
        {
            Stop();
        }

        public void Start()
        {
            _timer.Start(_startDelay, _period);
            _userSessionEvents.OnLock += UserSessionEvents_OnLock;
            _userSessionEvents.OnUnlock += UserSessionEvents_OnUnlock;
        }

        public void Stop()
        {
            _userSessionEvents.OnLock -= UserSessionEvents_OnLock;
            _userSessionEvents.OnUnlock -= UserSessionEvents_OnUnlock;
            _timer.Stop();
        }

        public bool Schedule(ToastData toastData) => ConcurrentEnqueue(toastData);

        //Make sure the ToastHistory and the ToastQueue are in sync.
        private bool ConcurrentEnqueue(ToastData toastData)
        {
            using(var mtx = new Mutex(false, _historyFileMutexName))
            {
                if (SimplyWaitOne(mtx, Timeout.InfiniteTimeSpan))
                {
                    // The return value tells the caller whether the toast was queued, and
                    // UpdaterToast relies on it to stop after its first queued update.
                    var cantEnqueue = (!toastData.IgnoreHistory && _toastHistory.HasShown(toastData.ID));
                    if (!cantEnqueue)
                    {
                        _toastQueue.Enqueue(toastData);
                    }
                    mtx.ReleaseMutex();
                    return !cantEnqueue;
                }
                else return false;
            }
        }

        private void Pause()
        {
            _timer?.Stop();
        }

        private void Resume()
        {
            // Unlocking restarts the timer with the same five-second delay, so a waiting toast can
            // appear shortly after the user returns.
            _timer?.Start(_startDelay, _period);
        }

        private void UserSessionEvents_OnUnlock(object sender, EventArgs e)
        {
            Resume();
        }

        private void UserSessionEvents_OnLock(object sender, EventArgs e)
        {
            Pause();
        }

        private void OnSchedulerTimer()
        {
            // Returning before dequeuing keeps the queue order intact while a full-screen app is
            // in front.
            if (_toastQueue.Count == 0)
                return;

            if (!CanShowToast())
                return;

            if (!_toastQueue.TryDequeue(out ToastData front))
                return;

            if (!ConcurrentShowToast(front))
            {
                // A toast that could not be shown, because the mutex was busy or ShowToast
                // returned false, goes to the back of the queue, so later toasts can overtake it.
                _toastQueue.Enqueue(front);
            }
        }

        private bool ConcurrentShowToast(ToastData toastData)
        {
            using (var mtx = new Mutex(false, _historyFileMutexName))
            {
                // With a zero timeout, this tick gives up when another holder has the mutex
                // instead of blocking the timer.
                if (SimplyWaitOne(mtx, TimeSpan.Zero))
                {
                    var shown = !toastData.IgnoreHistory && _toastHistory.HasShown(toastData.ID);
                    if (!shown && _notifCreator.ShowToast(toastData))
                    {
                        _toastHistory.RememberShown(toastData.ID);
                        shown = true;
                    }
                    mtx.ReleaseMutex();
                    // A toast already found in the history also returns true, so the caller drops
                    // it instead of requeueing it.
                    return shown;
                }
                else return false;
            }
        }
        // https://stackoverflow.com/a/25965296
        static bool SimplyWaitOne(Mutex mtx, TimeSpan timeout)
        {
            try
            {
                return mtx.WaitOne(timeout);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so the wait counts as
                // successful and the mutex is released normally.
                return true;
            }
        }

        private bool CanShowToast()
        {
            if (_procManager.IsForegroundFullScreen())
            {
                return false;
            }
            return true;
        }
    }
}
