/*
 * Sealed exception that carries only a message, nothing more.
 */
using System;

namespace MELVILIA.AIS.App
{
    public sealed class DbSchemaException : Exception
    {
        public DbSchemaException(string message) : base(message)
        {
        }
    }
}
