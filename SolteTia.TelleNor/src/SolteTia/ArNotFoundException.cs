/*
 * Thrown by AddPropsUtils when property names are not found; DeloProviderHolder shows it as a
 * warning.
 */
using System;

namespace SolteTia
{
    public sealed class ArNotFoundException : Exception
    {
        public ArNotFoundException(string msg) : base(msg)
        { }
    }
}
