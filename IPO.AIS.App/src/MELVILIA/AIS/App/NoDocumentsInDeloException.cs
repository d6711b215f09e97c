/*
 * Carries no data or message; only its type tells this case apart.
 */
namespace MELVILIA.AIS.App;
using System;

internal sealed class NoDocumentsInDeloException : Exception
{
    public NoDocumentsInDeloException()
    {
    }
}
