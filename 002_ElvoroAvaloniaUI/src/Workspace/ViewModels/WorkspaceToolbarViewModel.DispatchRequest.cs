/*
 * Pairs a toolbar action with an optional item color and theme name, both null when unused.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Workspace.Support.Properties;

namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

public readonly record struct WorkspaceToolbarRequest(
    WorkspaceToolbarAction Action,
    ItemColor? Color = null,
    string? ThemeName = null);
