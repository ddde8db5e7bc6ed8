/*
 * Raises plain events when the user session is locked or unlocked.
 */
using System;

namespace GaldaBex.Boundaries
{
    internal interface IUserSessionEvents
    {
        event EventHandler OnLock;

        event EventHandler OnUnlock;
    }
}
