/*
 * Exception whose message is passed straight to the base Exception.
 */
namespace MELVILIA.AIS.App;
using System;

internal sealed class PsoPhysicallyDeletedException : Exception
{
    public PsoPhysicallyDeletedException(string msg) : base(msg)
    {
    }
}
