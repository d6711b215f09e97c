/*
 * Exception passing its message straight to Exception, adding nothing else.
 */
namespace MELVILIA.AIS.App;
using System;

internal sealed class MismatchAppVerException : Exception
{
    public MismatchAppVerException(string msg) : base(msg)
    {
    }
}
