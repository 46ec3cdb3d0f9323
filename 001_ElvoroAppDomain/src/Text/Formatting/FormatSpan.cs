using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Text.Formatting;

/// <summary>
/// A <see cref="FormatRun"/> with durable identity. UI/document ranges store <see cref="FormatSpanId"/>;
/// the model resolves those ids to spans.
/// </summary>
public sealed class FormatSpan : Identity<FormatSpan, FormatSpanId>, IDeepCloneable<FormatSpan>
{
   /// <summary>
   /// The only constructor that takes an existing id; the others either mint a new one or reuse
   /// this span's Id.
   /// </summary>
   public FormatSpan( FormatSpanId id, FormatKind kind, int start, int length, int indentLevel,
      string? colorHex = null, int birthSequence = 0 ) : base( id )
   {
      // Ranges are validated only here; Start and Length stay settable afterwards without these
      // checks.
      if ( start < 0 ) throw new ArgumentOutOfRangeException( nameof( start ), start, "Format start must be ≥ 0." );
      if ( length < 0 ) throw new ArgumentOutOfRangeException( nameof( length ), length, "Format length must be ≥ 0." );
      if ( indentLevel < 0 ) throw new ArgumentOutOfRangeException( nameof( indentLevel ), indentLevel, "Indent level must be ≥ 0." );

      Kind = kind;
      Start = start;
      Length = length;
      IndentLevel = indentLevel;
      ColorHex = colorHex;
      BirthSequence = birthSequence;
   }

   /// <summary>
   /// Mints a fresh id, so each call produces a span with a distinct identity even for identical
   /// ranges.
   /// </summary>
   public FormatSpan( FormatKind kind, int start, int length, int indentLevel = 0,
      string? colorHex = null, int birthSequence = 0 )
      : this( FormatSpanId.New(), kind, start, length, indentLevel, colorHex, birthSequence )
   {}

   public FormatKind Kind { get; }

   public int Start { get; set; }

   public int Length { get; set; }

   public int IndentLevel { get; }

   public string? ColorHex { get; }

   /// <summary>
   /// Creation order among spans that currently cover the same character. Resolution uses the highest
   /// value as the newest authoritative span; persistence preserves the value.
   /// </summary>
   public int BirthSequence { get; }

   /// <summary>
   /// Exclusive end: a span at 5 with length 3 covers 5, 6 and 7 and ends at 8.
   /// </summary>
   public int End => Start + Length;

   /// <summary>
   /// A deep clone gets a new id, so it is a separate span that does not resolve from the source's
   /// stored id, while keeping the same birth sequence.
   /// </summary>
   public FormatSpan CloneDeep() => new( FormatSpanId.New(), Kind, Start, Length, IndentLevel, ColorHex, BirthSequence );

   /// <summary>
   /// Keeps the same Id so stored references still resolve to the restamped span.
   /// </summary>
   public FormatSpan WithBirthSequence( int birthSequence ) =>
      new( Id, Kind, Start, Length, IndentLevel, ColorHex, birthSequence );
}

/// <summary>
/// A read-only pairing of a format span's id with its resolved range. The editor owns the
/// insertion/deletion policy; the model only supplies the id and range.
/// </summary>
public readonly record struct FormatSpanAnchor( FormatSpanId Id, int Start, int Length );

/// <summary>Boundary conversion between persisted spans and editor/semantic runs.</summary>
public static class FormatSpanConverter
{
   /// <summary>
   /// ColorHex is set by initializer, so it rides along even though the run constructor does not
   /// take it.
   /// </summary>
   public static FormatRun ToRun( FormatSpan span ) =>
      new( span.Kind, span.Start, span.Length, span.IndentLevel ){ ColorHex = span.ColorHex };

   /// <summary>
   /// The id is newly minted and BirthSequence resets to 0, so a round trip through a run loses
   /// both.
   /// </summary>
   public static FormatSpan ToSpan( FormatRun run ) =>
      new( run.Kind, run.Start, run.Length, run.IndentLevel, run.ColorHex );

   public static IReadOnlyList<FormatRun> ToRuns( IEnumerable<FormatSpan> spans ) =>
      spans.Select( ToRun ).ToList();

   public static IReadOnlyList<FormatSpan> ToSpans( IEnumerable<FormatRun> runs ) =>
      runs.Select( ToSpan ).ToList();
}
