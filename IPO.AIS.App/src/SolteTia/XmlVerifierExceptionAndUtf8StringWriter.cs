/*
 * Declares a message-only exception for XML verification, and a StringWriter that reports UTF-8 so
 * XmlSerializer writes encoding="utf-8" in the declaration.
 */
using System;
using System.IO;
using System.Text;

namespace SolteTia
{
    public sealed class XmlVerifierException : Exception
    {
        public XmlVerifierException(string message) : base(message)
        {
        }
    }

    internal class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
