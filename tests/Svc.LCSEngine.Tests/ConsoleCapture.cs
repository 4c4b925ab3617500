using System;
using System.IO;

namespace Svc.LCSEngine.Tests
{
    /// <summary>
    /// What the service logs (Logger and the broker stand-in write to the console) while it is alive.
    /// </summary>
    public sealed class ConsoleCapture : IDisposable
    {
        private readonly TextWriter original = Console.Out;
        private readonly StringWriter writer = new StringWriter();

        public ConsoleCapture()
        {
            // Synchronized, so that writes from other threads do not interleave while the test
            // reads Text.
            Console.SetOut(TextWriter.Synchronized(this.writer));
        }

        public string Text => this.writer.ToString();

        public void Dispose()
        {
            // Puts back the writer seen at construction, so captures must not overlap in time.
            Console.SetOut(this.original);
        }
    }
}
