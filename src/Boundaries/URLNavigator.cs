/*
 * Opens a URL by starting it as a process and then raising windows of that process's name. If the
 * start fails, the -1 pid makes the raise do nothing.
 */
using System;

namespace GaldaBex.Boundaries
{
    internal class URLNavigator : IURLNavigator
    {
        private readonly IProcessManager _procManager;

        public URLNavigator(IProcessManager procManager)
        {
            _procManager = procManager;
        }

        public void GoToUrl(Uri url)
        {
            int pid = _procManager.Start(url.ToString(), "");
            _procManager.BringAppToForeground(pid);
        }
    }
}
