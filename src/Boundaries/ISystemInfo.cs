/*
 * Exposes the system's vendor ids as a list of strings.
 */
using System.Collections.Generic;

namespace GaldaBex.Boundaries
{
    public interface ISystemInfo
    {
        List<string> GetVendorIds();
    }
}
