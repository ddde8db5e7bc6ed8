/*
 * A disposable monitor that raises AppInstalled with an app context; StartMonitoring returns a
 * bool result.
 */
using System;

namespace GaldaBex.Boundaries
{
    internal interface ISetupMonitor : IDisposable
    {
        event AppInstalledHandler AppInstalled;
        bool StartMonitoring();
    }
}
