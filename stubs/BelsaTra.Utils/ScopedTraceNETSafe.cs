// Stand-in for the outside BelsaTra tracing helper: on Dispose it writes the scope's name
// and how long the scope lasted to System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace BelsaTra.Utils
{
    public class ScopedTraceNETSafe : IDisposable
    {
        readonly string name;
        readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public ScopedTraceNETSafe(string name)
        {
            this.name = name;
        }

        public void Dispose()
        {
            Trace.WriteLine(name + ": " + stopwatch.ElapsedMilliseconds + " ms");
        }
    }
}
