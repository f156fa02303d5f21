using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Common
{
    /// <summary>
    /// Times each operation and the clinical system calls made within it, per thread, and writes
    /// the elapsed times to the trace output.
    /// </summary>
    public static class Timers
    {
        [ThreadStatic] private static Stopwatch _operation;
        [ThreadStatic] private static string _context;
        [ThreadStatic] private static Dictionary<string, Stopwatch> _calls;

        public static void Initialise(string organisation, string operation)
        {
            _context = $"{organisation}:{operation}";
            _calls = new Dictionary<string, Stopwatch>();
            _operation = Stopwatch.StartNew();
        }

        public static void Start(string method)
        {
            if (method == null) return;
            if (_calls == null) _calls = new Dictionary<string, Stopwatch>();
            _calls[method] = Stopwatch.StartNew();
        }

        public static long Stop(string method)
        {
            if (method == null || _calls == null || !_calls.TryGetValue(method, out var watch)) return 0;
            watch.Stop();
            Trace.WriteLine($"{_context} {method} {watch.ElapsedMilliseconds}ms");
            return watch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Returns the operation's elapsed milliseconds; with log set it is also traced.
        /// </summary>
        public static long LogElapsed(bool log)
        {
            if (_operation == null) return 0;
            _operation.Stop();
            if (log) Trace.WriteLine($"{_context} {_operation.ElapsedMilliseconds}ms");
            return _operation.ElapsedMilliseconds;
        }
    }
}
