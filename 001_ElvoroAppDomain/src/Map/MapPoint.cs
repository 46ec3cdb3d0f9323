/*
 * A map position given by Nx and Ny; a non-null Region marks it as a region.
 */
using System;
using Elvoro.VisualCore.Map;

namespace Elvoro.AppDomain.Map
{
    public readonly record struct MapPoint(double Nx, double Ny, MapRegionShape? Region = null)
    {
        public bool IsRegion => Region is not null;
    }
}
