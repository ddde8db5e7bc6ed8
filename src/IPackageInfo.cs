/*
 * Returns package versions by pfn and raises a parameterless event when package installation
 * changes, once MonitorPackageInstallation is called.
 */
using System;

namespace GaldaBex
{
    internal delegate void PackageInstallChangedHandler();

    internal interface IPackageInfo
    {
        event PackageInstallChangedHandler PackageInstallChanged;

        void MonitorPackageInstallation();

        Version GetPackageVersion(string pfn);
    }
}
