/*
 * Keeps a pair of asset loaders per async flow, one returning template text and one returning
 * image bytes for a key. Push installs a source and returns a scope whose disposal restores the
 * prior one, so nested scopes must be disposed in reverse order.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static class PrintAssetSource
    {
        public sealed record Source(
            Func<string, Task<string>> Template,
            Func<string, Task<byte[]>> Image);

        private static readonly AsyncLocal<Source> _current = new();

        /// <summary>Source for the current async execution context.</summary>
        public static Source Current => _current.Value;

        public static IDisposable Push(Source source)
        {
            var previous = _current.Value;
            _current.Value = source;
            return new Scope(previous);
        }

        private sealed class Scope : IDisposable
        {
            private readonly Source _previous;
            private bool _disposed;

            public Scope(Source previous) => _previous = previous;

            public void Dispose()
            {
                // Repeat disposal does nothing, so a second Dispose cannot overwrite a source
                // pushed later.
                if (_disposed) return;
                _disposed = true;
                _current.Value = _previous;
            }
        }
    }
}
