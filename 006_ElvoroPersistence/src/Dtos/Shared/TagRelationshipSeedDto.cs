/*
 * Starting score for a tag's relationship with the target tag.
 */
namespace Elvoro.Persistence.Dtos.Shared;

using System;

public sealed class TagRelationshipSeedDto
{
    public Guid TargetTagId { get; init; }
    public int StartScore { get; init; }
}
