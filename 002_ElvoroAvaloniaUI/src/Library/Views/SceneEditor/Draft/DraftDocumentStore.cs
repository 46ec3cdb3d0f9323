using System.Runtime.CompilerServices;
using AvaloniaEdit.Document;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

/// <summary>
/// The DRAFT editor's live text storage: one <see cref="TextDocument"/> per
/// <see cref="IAnnotatedText"/> owner, created lazily from that owner's Text on first access and
/// cached per owner object. <see cref="ConditionalWeakTable{TKey,TValue}"/> keeps ownership
/// reference-based, so a replaced owner's document is collectable once nothing holds that owner.
/// </summary>
public sealed class DraftDocumentStore
{
    /// <summary>
    /// The table holds owners weakly, so a cached document never keeps its owner alive.
    /// </summary>
    private readonly ConditionalWeakTable<IAnnotatedText, TextDocument> _documents = [];
    private readonly ConditionalWeakTable<SceneData, ScenePlanDocuments> _scenePlanDocuments = [];

    /// <summary>
    /// The editable document for one text owner.
    /// </summary>
    public TextDocument GetDocument(IAnnotatedText target) =>
        _documents.GetValue(target, static owner => new TextDocument(owner.Text));

    /// <summary>
    /// The scene's in-memory plan text documents (summary and notes). One pair per scene
    /// object, created from the scene's Summary and Notes on first access.
    /// </summary>
    internal TextDocument GetSummaryDocument(SceneData scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // Summary and notes are created together, so the first call for either builds both
        // documents for that scene.
        return _scenePlanDocuments.GetValue(scene, CreateScenePlanDocuments).Summary;
    }

    internal TextDocument GetNotesDocument(SceneData scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        return _scenePlanDocuments.GetValue(scene, CreateScenePlanDocuments).Notes;
    }

    private static ScenePlanDocuments CreateScenePlanDocuments(SceneData scene) =>
        new(new TextDocument(scene.Summary), new TextDocument(scene.Notes));

    /// <summary>
    /// Grouping both documents in one record lets a single weak entry per scene own them.
    /// </summary>
    private sealed record ScenePlanDocuments(TextDocument Summary, TextDocument Notes);
}
