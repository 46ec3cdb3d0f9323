/*
 * One immutable block of a tag's article, as the read-only view receives it: its text with
 * formatting runs, tag links and images.
 */
using System.Collections.Generic;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Library.Reading;

public sealed record TagReadArticleBlock(
    TagReadArticleBlockKind Kind,
    string Text,
    int Depth,
    IReadOnlyList<FormatRun> Runs,
    IReadOnlyList<TagReadAnnotation> Annotations,
    IReadOnlyList<ImageAsset> Images);
