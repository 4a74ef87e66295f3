using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The roles share RoleEnvironment, the console and the trace listeners, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Captures the console and trace output until disposed.
    /// </summary>
    internal sealed class Output : IDisposable
    {
        private readonly StringWriter text = new StringWriter();
        private readonly TextWriter writer;
        private readonly TextWriter console = Console.Out;
        private readonly TraceListener listener;

        public Output()
        {
            writer = TextWriter.Synchronized(text);
            listener = new TextWriterTraceListener(writer);
            Console.SetOut(writer);
            Trace.Listeners.Add(listener);
        }

        // Waits up to 20 seconds for the expected text.
        public bool WaitFor(string expected)
        {
            for (int i = 0; i < 200 && !ToString().Contains(expected); i++)
            {
                Thread.Sleep(100);
            }
            return ToString().Contains(expected);
        }

        public override string ToString()
        {
            lock (writer)
            {
                return text.ToString();
            }
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(listener);
            Console.SetOut(console);
        }
    }
}
