/*
 * Abstraction over how the host's current top-levels are obtained, returned as a read-only list.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace XamlMcp.Avalonia.Nodes;

/// <summary>Returns the host's current top-levels.</summary>
public interface IRootsProvider
{
    IReadOnlyList<TopLevel> GetRoots();
}
