/*
 * A single-method abstraction for navigating to a Uri.
 */
using System;

namespace GaldaBex.Boundaries
{
    public interface IURLNavigator
    {
        void GoToUrl(Uri url);
    }
}
