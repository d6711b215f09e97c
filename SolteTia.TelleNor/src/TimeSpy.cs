/*
 * Measures the time between construction and Dispose, so a using block times its body. Dispose
 * writes the tag and the elapsed milliseconds to the debug output. Debug.WriteLine calls are
 * compiled only when DEBUG is defined, so release builds write nothing.
 */
using System;
using System.Diagnostics;

namespace SolteTia.TelleNor
{

    public sealed class TimeSpy : IDisposable
    {
        private readonly string _tag;
        private readonly Stopwatch _sw;

        #region constructor src

        public TimeSpy(string tag)
        {
            _tag = tag;
            _sw = new Stopwatch();
            _sw.Start();
        }

        public void Dispose()
        {
            _sw.Stop();
            Debug.WriteLine($"{_tag}: elapsed: {_sw.ElapsedMilliseconds}");
        }

        #endregion

    }
}
