/*
 * Builds the read-only view models for the Reference tab from AnalyticsReferenceCatalog, covering
 * review checks grouped by severity tier and the Explore views. The tab model maps each catalog
 * tier and view once, in its constructor. Each tier then maps its own checks, and each check gets
 * its severity label and brush from CoverageSeverityDisplay. Nothing is set after construction, so
 * none of these types raises change notifications.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.VisualCore.Analytics.Diagnostics;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;

/// <summary>
/// The <i>Reference</i> tab - the review checks by severity tier and the Explore views,
/// each with what it means.
/// </summary>
public sealed class ReferenceTabViewModel
{
    public ReferenceTabViewModel()
    {
        // The catalog is read once here. ToList materialises both projections, so later reads by
        // bindings don't re-run the Select.
        ReviewTiers = AnalyticsReferenceCatalog.ReviewTiers()
            .Select(tier => new ReviewTierSectionVm(tier))
            .ToList();
        ExploreViews = AnalyticsReferenceCatalog.ExploreViews()
            .Select(view => new ExploreViewReferenceVm(view))
            .ToList();
    }

    public string ReviewSectionTitle => "Checks";
    public string ReviewSectionIntro => "Checks based on project content.";

    public string ExploreSectionTitle => "Explore views";
    public string ExploreSectionIntro => "Explore views, what they show, and when they appear.";

    public IReadOnlyList<ReviewTierSectionVm> ReviewTiers { get; }
    public IReadOnlyList<ExploreViewReferenceVm> ExploreViews { get; }
}

/// <summary>One severity tier with its checks.</summary>
public sealed class ReviewTierSectionVm
{
    public ReviewTierSectionVm(ReviewSeverityTierReference tier)
    {
        Label = tier.Label;
        Meaning = tier.Meaning;
        Checks = tier.Checks.Select(check => new ReviewCheckReferenceVm(check)).ToList();
    }

    public string Label { get; }
    public string Meaning { get; }
    public IReadOnlyList<ReviewCheckReferenceVm> Checks { get; }
}

/// <summary>
/// One review check. Carries a severity label, the check's glyph, and the severity's brush.
/// </summary>
public sealed class ReviewCheckReferenceVm
{
    public ReviewCheckReferenceVm(ReviewCheckReference check)
    {
        Label = check.Label;
        Trigger = check.Trigger;
        DestinationText = check.DestinationText;
        // Severity text and brush come from CoverageSeverityDisplay, so they match the coverage
        // rows. Any severity other than Critical or Caution gets the accent brush.
        SeverityLabel = CoverageSeverityDisplay.Label(check.Severity);
        // The icon shape comes from the check's own glyph rather than
        // CoverageSeverityDisplay.Icon, so only the colour follows severity.
        IconKind = check.Glyph;
        IconBrush = CoverageSeverityDisplay.Brush(check.Severity);
    }

    public string Label { get; }
    public string Trigger { get; }
    public string DestinationText { get; }
    /// <summary>
    /// This is false for null, empty or whitespace-only destination text.
    /// </summary>
    public bool HasDestination => !string.IsNullOrWhiteSpace(DestinationText);
    public string SeverityLabel { get; }
    public string IconKind { get; }
    public IBrush IconBrush { get; }
}

/// <summary>One Explore view.</summary>
public sealed class ExploreViewReferenceVm
{
    public ExploreViewReferenceVm(ExploreViewReference view)
    {
        Title = view.Title;
        Destination = view.Destination;
        DestinationText = view.DestinationText;
        Explanation = view.Explanation;
        ShownWhenText = view.ShownWhenText;
        Glyph = view.Glyph;
        // Explore views carry no severity, so the icon takes the accent brush.
        IconBrush = ThemeBrush.Resolve("AccentTextFillColorPrimaryBrush");
    }

    public string Title { get; }
    public string Destination { get; }
    public string DestinationText { get; }
    public string Explanation { get; }
    public string ShownWhenText { get; }
    /// <summary>
    /// HasMeta depends only on ShownWhenText, so a whitespace-only value counts as no metadata.
    /// </summary>
    public bool HasMeta => !string.IsNullOrWhiteSpace(ShownWhenText);
    public string Glyph { get; }
    public IBrush IconBrush { get; }
}
