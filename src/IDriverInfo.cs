/*
 * Looks up a driver version keyed by a cat file name.
 */
using System;

namespace GaldaBex
{
    internal interface IDriverInfo
    {
        Version GetDriverVersion(string catFilename);
    }
}
