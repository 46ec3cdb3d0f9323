/*
 * Connects a scene's Notes property to the shared text editor. Two closures over the scene read
 * and write the notes text, and committed edits run as a transient SetSceneNotesCommand rather
 * than writing the property directly.
 */
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Text;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using Elvoro.Core.CommandCore;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

/// <summary>
/// Plain text editor for the scene notes field. No tag highlighting, no clickable tags and no
/// editor capabilities (<see cref="TextEditorCapabilities.None"/>); committed text is written
/// back through <see cref="SetSceneNotesCommand"/>.
/// </summary>
public sealed class NotesEditorViewModel : TextEditorViewModel
{
    /// <summary>
    /// Kept so that CommitText builds its command against the same scene that the constructor's
    /// closures capture.
    /// </summary>
    private readonly SceneData _scene;

    public NotesEditorViewModel(SceneData scene,
        TagRegistry registry,
        System.Action<Command> executeTransient,
        ISettingsService settings,
        Elvoro.AppDomain.Settings.IMutationEvents mutationEvents,
        ISpellChecker spellChecker,
        IStatusNotificationService? statusNotifications = null)
        : base(new PlainAnnotatedText(
                () => scene.Notes,
                value => scene.Notes = value),
            registry,
            executeTransient,
            settings,
            mutationEvents,
            spellChecker,
            TextEditorCapabilities.None,
            statusNotifications)
    {
        _scene = scene;
    }

    /// <summary>
    /// Only the text reaches the command; the annotation and format anchors the base editor
    /// supplies are discarded, so notes never store such positions.
    /// </summary>
    internal override void CommitText(string text, IReadOnlyList<Elvoro.AppDomain.Text.Annotations.TextAnnotationAnchor> anchors, IReadOnlyList<Elvoro.AppDomain.Text.Formatting.FormatSpanAnchor> formatAnchors)
        => ExecuteTransient(new SetSceneNotesCommand(_scene, text));
}
