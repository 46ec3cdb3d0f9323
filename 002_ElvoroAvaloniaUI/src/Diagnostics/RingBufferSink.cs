/*
 * A Serilog sink that keeps the newest Capacity formatted log lines in a fixed array and
 * overwrites the oldest once the array is full. Emit and Snapshot share the array, the write index
 * and the fill count under one lock. Snapshot returns the newest lines in oldest-first order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Serilog.Core;
using Serilog.Events;

namespace Elvoro.AvaloniaUI.Diagnostics;

public sealed class RingBufferSink : ILogEventSink
{
    private readonly object _gate = new();
    private readonly string[] _lines;
    /// <summary>
    /// Number of filled slots, which stops growing at Capacity.
    /// </summary>
    private int _count;
    /// <summary>
    /// Slot the next line goes into, wrapping to 0 after the last slot.
    /// </summary>
    private int _next;

    public RingBufferSink(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        Capacity = capacity;
        _lines = new string[capacity];
    }

    public int Capacity { get; }

    public void Emit(LogEvent logEvent)
    {
        if (logEvent == null) throw new ArgumentNullException(nameof(logEvent));

        // Formatting happens before the lock, so the lock covers only the array update.
        string line = Format(logEvent);
        lock (_gate)
        {
            _lines[_next] = line;
            _next = (_next + 1) % Capacity;
            if (_count < Capacity)
                _count++;
        }
    }

    public IReadOnlyList<string> Snapshot(int max)
    {
        if (max <= 0)
            return Array.Empty<string>();

        lock (_gate)
        {
            int take = Math.Min(max, _count);
            var result = new List<string>(take);
            // Capacity is added so the index stays non-negative. With Capacity 4 and six emits,
            // _next is 2, and Snapshot(3) starts at (2-3+4)%4 = 3, reading slots 3, 0 and 1, which
            // hold emits 4, 5 and 6.
            int start = (_next - take + Capacity) % Capacity;
            for (int i = 0; i < take; i++)
                result.Add(_lines[(start + i) % Capacity]);
            return result;
        }
    }

    public IReadOnlyList<string> Snapshot()
        => Snapshot(Capacity);

    private static string Format(LogEvent e)
    {
        var sb = new StringBuilder(160);
        // Only the time of day is kept, not the date.
        sb.Append(e.Timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
        sb.Append(" [").Append(Abbrev(e.Level)).Append("] ");
        sb.Append(e.RenderMessage(CultureInfo.InvariantCulture));
        if (e.Exception != null)
        {
            // Only the short type names of the exception chain, no stack traces.
            sb.Append(" | ");
            ExceptionPrivacy.AppendTypeChain(sb, e.Exception);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Levels outside the six known values are shown as "???".
    /// </summary>
    private static string Abbrev(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose => "VRB",
        LogEventLevel.Debug => "DBG",
        LogEventLevel.Information => "INF",
        LogEventLevel.Warning => "WRN",
        LogEventLevel.Error => "ERR",
        LogEventLevel.Fatal => "FTL",
        _ => "???",
    };
}
