/*
 * Abstracts process control by integer process id: starting this executable or another, finding
 * and foregrounding windows, detecting a full-screen foreground, killing, waiting for exit, and
 * listing by name.
 */
using System;
using System.Collections.Generic;

namespace GaldaBex.Boundaries
{
    public interface IProcessManager
    {
        int StartMyExe(string arguments);

        int Start(string fileName, string arguments = "");

        int GetInstanceWithWindow();

        void BringAppToForeground(int pid);

        bool IsForegroundFullScreen();

        void Kill(int pid);

        bool WaitForExit(int pid, TimeSpan timeout);

        IEnumerable<int> GetProcessesByName(string exeName);
    }
}
