/*
 * Holds at most one update worker at a time and publishes AllowUpdate, which is false from
 * CreateUpdateWorker until DisposeUpdateWorker so callers can disable their update commands
 * meanwhile. StartToInstallDriver and DriverInstallCompleted raise UpgradeStarted and
 * UpgradeCompleted around a driver install.
 */
using System;
using System.ComponentModel;

namespace GaldaBex
{
    internal class UpdateWorkerMonitor : INotifyPropertyChanged, IDisposable
    {
        // Flag to determine whether an app or a driver could be updated or not
        private bool _allowUpdate = true;
        private UpdateBackgroundWorker _worker = null;
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler UpgradeStarted;
        public event EventHandler UpgradeCompleted;

        /// <summary>
        /// Every set raises PropertyChanged, even when the value is unchanged, so listeners refresh
        /// on each worker creation and release.
        /// </summary>
        public bool AllowUpdate
        {
            get { return _allowUpdate; }
            set
            {
                _allowUpdate = value;
                NotifyPropertyChanged("AllowUpdate");
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Clears AllowUpdate and cancels and disposes any previous worker, which stops after its
        /// current step, so only the newest worker goes on.
        /// </summary>
        public UpdateBackgroundWorker CreateUpdateWorker(IAppContext appCtx, string updateFilename, bool isUpdateApp)
        {
            AllowUpdate = false;
            if (_worker != null)
            {
                _worker.CancelUpdate();
                _worker.Dispose();
                _worker = null;
            }
            _worker = new UpdateBackgroundWorker(appCtx, updateFilename, isUpdateApp);
            return _worker;
        }

        /// <summary>
        /// With no worker held this only sets AllowUpdate back to true.
        /// </summary>
        public void DisposeUpdateWorker()
        {
            if (_worker != null)
            {
                _worker.Dispose();
                _worker = null;
            }
            AllowUpdate = true;
        }

        public void Dispose()
        {
            DisposeUpdateWorker();
        }

        /// <summary>
        /// Only signals the held worker; it stays held until DisposeUpdateWorker releases it.
        /// </summary>
        public void CancelUpdate()
        {
            if (_worker != null)
            {
                _worker.CancelUpdate();
            }
        }

        public void StartToInstallDriver()
        {
            if (UpgradeStarted != null)
            {
                UpgradeStarted(this, new EventArgs());
            }
        }

        public void DriverInstallCompleted()
        {
            if (UpgradeCompleted != null)
            {
                UpgradeCompleted(this, new EventArgs());
            }
        }
    }
}
