/*
 * Holds no data or message of its own; its type marks the case.
 */
namespace MELVILIA.AIS.App;
using System;

internal sealed class NoFilesInDocumentException : Exception
{
    public NoFilesInDocumentException()
    {
    }
}
