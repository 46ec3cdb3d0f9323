using System;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Analysis.Inputs;

/// <summary>
/// Represents a tag label that was present at a specific story moment.
/// This is the first-stage analysis event shape: it keeps the source phrase
/// as the tag label and expansion as the tag value separate string values
/// exactly as they were carried by the beat, shift, or annotation that
/// produced them. Dotted segments identify hierarchy elements, not an
/// instruction for the importer to split the event apart.
/// </summary>
/// <param name="Source">The object that produced this tag at this point.</param>
/// <param name="SceneId">The scene for the object that produced this tag at this point.</param>
/// <param name="SceneIndex">The position of the source scene in the final ordered scene sequence.</param>
/// <param name="Position">The layer and ordinal position on the timeline where the tag is present.</param>
/// <param name="Label">The source tag label. This may contain hierarchy separators and is not split or normalized by AppDomain.</param>
/// <param name="FullLabel">The full tag label as it appeared in the source.</param>
/// <param name="TagId">The global tag ID if it exists.</param>
/// <param name="Start">The start position of the tagged text within the source scene field.</param>
/// <param name="Length">The length of the tagged text within the source scene field.</param>
/// <param name="Comment">"An explanation of why this tag is relevant to this scene, suitable for use in e.g. a tooltip."</param>
internal sealed record TagAtPositionEvent(AnalysisInputSource Source, SceneId SceneId, int SceneIndex, AnalysisMomentPosition Position, string Label, string FullLabel, TagId TagId, int Start, int Length, string Comment = "");
