/*
 * Supplies the sequence of all app contexts as an enumerable.
 */
using System.Collections.Generic;

namespace GaldaBex
{
    internal interface IAppContextProvider
    {
        IEnumerable<IAppContext> GetAllAppContexts();
    }
}
