using System;
using System.Collections.Concurrent;
using LORVARA.LordaRia.Shared;

namespace LORVARA.Tests
{
    /// <summary>
    /// The handler a caller of the library hands in; keeps what it is given.
    /// </summary>
    public sealed class RecordingExceptionHandler : IExceptionHandler
    {
        /// <summary>
        /// A concurrent queue, so Handle can run on another thread while a test reads it.
        /// </summary>
        public ConcurrentQueue<Exception> Exceptions { get; } = new ConcurrentQueue<Exception>();

        public void Handle(Exception ex) => Exceptions.Enqueue(ex);
    }
}
