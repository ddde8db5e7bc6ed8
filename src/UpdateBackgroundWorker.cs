/*
 * Runs an update on a BackgroundWorker thread. DoWork picks an app or driver IUpdater, downloads
 * the named file and then installs it, reporting progress 0, 1 and 2 at each stage. Subscribers to
 * BeforeInstall and InstallConfirm can stop the run through CancelEventArgs, and DownloadFailure
 * is raised when the download fails. All three events run on the worker thread, not the caller's.
 * StartUpdate and CancelUpdate wrap RunWorkerAsync and CancelAsync.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GaldaBex
{
    public sealed class UpdateBackgroundWorker : BackgroundWorker
    {
        public event CancelEventHandler BeforeInstall;

        public event CancelEventHandler InstallConfirm;

        public event CancelEventHandler DownloadFailure;

        private IAppContext _appContext;
        private string _updateFilename;
        private bool _isUpdateApp;


        public UpdateBackgroundWorker(IAppContext appCtx,string updateFilename,bool isUpdateApp)
        {
            _appContext = appCtx;
            _updateFilename = updateFilename;
            _isUpdateApp = isUpdateApp;
            // Both flags are needed, because ReportProgress and CancelAsync throw
            // InvalidOperationException when their flag is false.
            this.WorkerReportsProgress = true;
            this.WorkerSupportsCancellation = true;
            this.DoWork += UpdateBackgroundWorker_DoWork;
        }

        public void StartUpdate()
        {
            // The IsBusy check turns a second call during a run into a no-op instead of an
            // InvalidOperationException.
            if(!base.IsBusy)
                base.RunWorkerAsync();
        }

        /// <summary>
        /// Asks for cancellation through the base CancelAsync; DoWork sees it between the download
        /// and the install.
        /// </summary>
        public void CancelUpdate()
        {
            if (base.WorkerSupportsCancellation)
                base.CancelAsync();
        }


        private void UpdateBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            IUpdater updater = (_isUpdateApp)? new AppUpdater(_appContext) : new DriverUpdater(_appContext);
            try
            {
                // Every early return leaves the result marked cancelled. RunWorkerCompleted
                // therefore reports Cancelled unless the install succeeds and clears the flag.
                e.Cancel = true;
                // With an InstallConfirm subscriber, the download and BeforeInstall are skipped
                // and the file is installed directly, unless the handler sets Cancel.
                if (InstallConfirm != null)
                {
                    var args = new CancelEventArgs();
                    InstallConfirm.Invoke(sender, args);
                    if (args.Cancel)
                        return;
                    if (!updater.Update(_updateFilename))
                        return;
                    e.Cancel = false;
                    return;
                }
                this.ReportProgress(0);

                // Attempt to Download the installer
                if(!updater.Download(_updateFilename))
                {
                    DownloadFailure?.Invoke(sender, new CancelEventArgs());
                    return;
                }

                // A CancelUpdate made during the download takes effect here, before BeforeInstall
                // and the install.
                if (this.CancellationPending)
                    return;

                this.ReportProgress(1);

                if(BeforeInstall != null )
                {
                    var args = new CancelEventArgs();
                    BeforeInstall.Invoke(sender, args);
                    if (args.Cancel)
                        return;
                }
                
                if(!updater.Update(_updateFilename))
                    return;
                this.ReportProgress(2);
                e.Cancel = false;
            }
            finally
            {
                // The updater is disposed on every path, including exceptions thrown by the event
                // handlers or the updater itself.
                updater?.Dispose();
            }
        }
    }
}
