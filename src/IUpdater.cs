/*
 * A disposable updater keyed by id that gives an update version string, downloads and updates with
 * bool results; UpdateStatus names the phases from no activity to install completed.
 */
using System;

namespace GaldaBex
{
    internal enum UpdateStatus
    {
        NoActivity,
        Downloading,
        Installing,
        InstallCompleted
    }

    internal interface IUpdater : IDisposable
    {
        string GetUpdateVersion(string id);

        bool Download(string id);

        bool Update(string id);
    }
}
