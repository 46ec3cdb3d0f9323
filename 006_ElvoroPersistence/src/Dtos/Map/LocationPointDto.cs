/*
 * Persisted pin that ties a location tag to a map image by id, with Nx and Ny coordinates and a
 * region shape.
 */
namespace Elvoro.Persistence.Dtos.Map;

using System;

using Elvoro.Persistence.Interfaces;
using Elvoro.VisualCore.Map;

public sealed class LocationPointDto : IDto
{
    public Guid Id { get; init; }
    public Guid MapImageId { get; init; }
    public Guid LocationTagId { get; init; }
    public double Nx { get; init; }
    public double Ny { get; init; }
    public MapRegionShape Region { get; init; }
}
