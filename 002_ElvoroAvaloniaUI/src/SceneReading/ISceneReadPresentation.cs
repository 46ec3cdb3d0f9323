using System.Collections.Generic;
using Elvoro.AppDomain.Settings;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.SceneReading;

/// <summary>A scene read as the scene panel binds it: its consequences and its manuscript — the
/// prose as plain text plus its formatting runs and hover annotations.</summary>
public partial interface ISceneReadPresentation
{
    bool HasConsequences { get; }

    IEnumerable<ISceneConsequenceReadPresentation> Consequences { get; }

    /// <summary>
    /// Plain prose; ManuscriptRuns and ManuscriptAnnotations apply formatting and hover notes over
    /// this text.
    /// </summary>
    string ManuscriptText { get; }

    IReadOnlyList<FormatRun> ManuscriptRuns { get; }

    IReadOnlyList<AnnotationHoverSpan> ManuscriptAnnotations { get; }

    /// <summary>
    /// Passed through so the manuscript view can read display settings.
    /// </summary>
    ISettingsService Settings { get; }
}
