/*
 * Tracks whether the tag peek and scene editor panels are docked, and on which side, and gives a
 * grid column index for each panel's side. Sides are read from user settings when the object is
 * built. Each later side change is written back through the generated change hooks. Dock and
 * MoveTo check the other panel so that two docked panels end up on different sides. Snapshots
 * capture and restore all four values, while Reset clears only the docked flags.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Settings;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;

public sealed partial class DockedEditorSlot : ObservableObject
{
    [ObservableProperty]
    private bool _isSceneEditorDocked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SceneEditorColumn))]
    private DockSide _sceneEditorSide;

    [ObservableProperty]
    private bool _isTagPeekDocked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TagPeekColumn))]
    private DockSide _tagPeekSide;

    private readonly ISettingsService _settings;

    public DockedEditorSlot(ISettingsService settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        UserSettings current = _settings.Current;
        // Backing fields are set directly here, so the generated change hooks do not fire and
        // nothing is written back to settings while the object is being built.
        _tagPeekSide = ParseSide(current.TagPeekDockSide, DockSide.Left);
        _sceneEditorSide = ParseSide(current.SceneEditorDockSide, DockSide.Right);

        // If both stored sides match, the scene editor gives way; for example, both stored as
        // "Left" puts the scene editor on Right.
        if (_tagPeekSide == _sceneEditorSide)
        {
            _sceneEditorSide = Opposite(_tagPeekSide);
        }
    }

    public int TagPeekColumn => ColumnOf(TagPeekSide);

    public int SceneEditorColumn => ColumnOf(SceneEditorSide);

    public DockSide SideOf(DockedEditorPanel panel)
    {
        return panel == DockedEditorPanel.TagPeek
            ? TagPeekSide
            : SceneEditorSide;
    }

    public void Dock(DockedEditorPanel panel)
    {
        // Only a docked other panel forces a flip, and an undocked one may share the side. For
        // example, with the scene editor docked Right, docking a tag peek that was also Right
        // moves the tag peek to Left.
        if (IsDocked(Other(panel)) && SideOf(Other(panel)) == SideOf(panel))
        {
            SetSide(panel, Opposite(SideOf(panel)));
        }

        SetDocked(panel, true);
    }

    public void Undock(DockedEditorPanel panel)
    {
        SetDocked(panel, false);
    }

    public void MoveTo(DockedEditorPanel panel, DockSide side)
    {
        if (SideOf(panel) == side)
        {
            return;
        }

        DockedEditorPanel other = Other(panel);
        // Swaps sides with a docked occupant. With tag peek docked Left and the scene editor on
        // Right, MoveTo(SceneEditor, Left) first sends tag peek Right and then puts the scene
        // editor on Left.
        if (IsDocked(other) && SideOf(other) == side)
        {
            SetSide(other, SideOf(panel));
        }

        SetSide(panel, side);
    }

    internal Snapshot CaptureSnapshot()
    {
        return new Snapshot(
            IsTagPeekDocked,
            IsSceneEditorDocked,
            TagPeekSide,
            SceneEditorSide);
    }

    internal void RestoreSnapshot(Snapshot snapshot)
    {
        // Assigning through the properties raises change notifications and saves both sides to
        // settings.
        TagPeekSide = snapshot.TagPeekSide;
        SceneEditorSide = snapshot.SceneEditorSide;
        IsTagPeekDocked = snapshot.IsTagPeekDocked;
        IsSceneEditorDocked = snapshot.IsSceneEditorDocked;
    }

    public void Reset()
    {
        // Sides are kept, so docking again reuses the last sides.
        IsTagPeekDocked = false;
        IsSceneEditorDocked = false;
    }

    private bool IsDocked(DockedEditorPanel panel)
    {
        return panel == DockedEditorPanel.TagPeek
            ? IsTagPeekDocked
            : IsSceneEditorDocked;
    }

    private void SetDocked(DockedEditorPanel panel, bool docked)
    {
        if (panel == DockedEditorPanel.TagPeek)
        {
            IsTagPeekDocked = docked;
            return;
        }

        IsSceneEditorDocked = docked;
    }

    private void SetSide(DockedEditorPanel panel, DockSide side)
    {
        if (panel == DockedEditorPanel.TagPeek)
        {
            TagPeekSide = side;
            return;
        }

        SceneEditorSide = side;
    }

    private static DockedEditorPanel Other(DockedEditorPanel panel)
    {
        return panel == DockedEditorPanel.TagPeek
            ? DockedEditorPanel.SceneEditor
            : DockedEditorPanel.TagPeek;
    }

    private static DockSide Opposite(DockSide side)
    {
        return side == DockSide.Left ? DockSide.Right : DockSide.Left;
    }

    private static int ColumnOf(DockSide side)
    {
        // Left maps to column 0 and every other value maps to column 2.
        return side == DockSide.Left ? 0 : 2;
    }

    partial void OnSceneEditorSideChanged(DockSide value)
    {
        Persist(settings => settings.SceneEditorDockSide = value.ToString());
    }

    partial void OnTagPeekSideChanged(DockSide value)
    {
        Persist(settings => settings.TagPeekDockSide = value.ToString());
    }

    private void Persist(Action<UserSettings> assign)
    {
        // Changes the current settings object in place and passes it to Apply, so each side change
        // is saved at once.
        UserSettings current = _settings.Current;
        assign(current);
        _settings.Apply(current);
    }

    private static DockSide ParseSide(string raw, DockSide fallback)
    {
        // Matching ignores case, and a null or unrecognised string gives the fallback.
        return Enum.TryParse(raw, ignoreCase: true, out DockSide value)
            ? value
            : fallback;
    }

    internal readonly record struct Snapshot(
        bool IsTagPeekDocked,
        bool IsSceneEditorDocked,
        DockSide TagPeekSide,
        DockSide SceneEditorSide);
}
