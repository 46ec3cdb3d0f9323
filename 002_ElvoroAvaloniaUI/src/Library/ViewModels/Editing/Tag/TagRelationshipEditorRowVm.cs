using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;
using System;
using Avalonia.Media;
using Avalonia;
using Avalonia.Platform;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;

/// <summary>An editable outgoing relationship row.</summary>
public sealed partial class TagRelationshipEditorRowVm : ObservableObject
{
    /// <summary>
    /// Supplied by the owner, which does the removal, so the row only forwards itself.
    /// </summary>
    private readonly Action<TagRelationshipEditorRowVm> removeRelationshipStart;
    /// <summary>
    /// Called once per changed score so the owner can save it as a single undoable edit.
    /// </summary>
    private readonly Action commitRelationshipStarts;

    [ObservableProperty]
    private string _colorHex;

    [ObservableProperty]
    private decimal _score;

    [ObservableProperty]
    private string _scoreText;

    [ObservableProperty]
    private TagId _targetTagId;

    public TagRelationshipEditorRowVm(
        TagId targetTagId,
        string display,
        string colorHex,
        decimal score,
        Action<TagRelationshipEditorRowVm> removeRelationshipStart,
        Action commitRelationshipStarts,
        ImageAsset? iconImage = null,
        string? iconGlyph = null,
        PhosphorWeight iconWeight = PhosphorWeight.Regular)
    {
        this.removeRelationshipStart = removeRelationshipStart;
        this.commitRelationshipStarts = commitRelationshipStarts;
        _colorHex = colorHex;
        _score = score;
        // Any fractional part of the score is truncated for display; e.g. 2.7 shows as "2".
        _scoreText = decimal.ToInt32(score).ToString(System.Globalization.CultureInfo.InvariantCulture);
        _targetTagId = targetTagId;
        Display = display;
        IconImage = iconImage;
        IconGlyph = iconGlyph;
        IconWeight = iconWeight;
    }

    public string Display { get; }

    /// <summary>Authored tag icon, or null.</summary>
    public ImageAsset? IconImage { get; private set; }

    /// <summary>Authored Phosphor glyph name.</summary>
    public string? IconGlyph { get; private set; }

    public PhosphorWeight IconWeight { get; private set; }

    /// <summary>Refresh the authoritative icon identity without changing the target or score.</summary>
    internal void SyncIdentity(ImageAsset? iconImage, string? iconGlyph, PhosphorWeight iconWeight)
    {
        IconImage = iconImage;
        IconGlyph = iconGlyph;
        IconWeight = iconWeight;
        OnPropertyChanged(nameof(IconImage));
        OnPropertyChanged(nameof(IconGlyph));
        OnPropertyChanged(nameof(IconWeight));
    }

    [RelayCommand]
    private void Remove() => removeRelationshipStart(this);

    /// <summary>
    /// Validate the row's draft score and, when it differs from the committed
    /// score, apply it as one undoable edit. On invalid input the committed
    /// score is restored unchanged.
    /// </summary>
    public void CommitScore()
    {
        // Parsed with the current culture, so group separators or signs follow the user's locale.
        if (int.TryParse(ScoreText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var score))
        {
            // A valid value is written back in canonical form.
            ScoreText = score.ToString(System.Globalization.CultureInfo.CurrentCulture);
            // An unchanged value returns without committing, so retyping the same number creates
            // no undo step.
            if (score == decimal.ToInt32(Score))
                return;

            // Setting Score also runs OnScoreChanged, which finds the text already canonical and
            // leaves it alone.
            Score = score;
            commitRelationshipStarts();
        }
        else
        {
            // Invalid resets to the committed score without an undo granule.
            ScoreText = decimal.ToInt32(Score).ToString(System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>Raise the draft score by one, clamped to Int32, as a valid committed step.</summary>
    [RelayCommand]
    private void Increment()
    {
        var score = ParsedScoreOrCurrent();
        // Stays at int.MaxValue instead of overflowing to int.MinValue.
        CommitStep(score == int.MaxValue ? score : score + 1);
    }

    /// <summary>Lower the draft score by one, clamped to Int32, as a valid committed step.</summary>
    [RelayCommand]
    private void Decrement()
    {
        var score = ParsedScoreOrCurrent();
        // Stays at int.MinValue instead of wrapping to int.MaxValue.
        CommitStep(score == int.MinValue ? score : score - 1);
    }

    /// <summary>The draft score if it parses; otherwise the committed score.</summary>
    private int ParsedScoreOrCurrent() => int.TryParse(
        ScoreText,
        System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.CurrentCulture,
        out var score)
        ? score
        : decimal.ToInt32(Score);

    /// <summary>Commit a stepped score: always valid, so the text becomes canonical.</summary>
    private void CommitStep(int score)
    {
        ScoreText = score.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Stepping past the clamp gives the same score, so nothing is committed.
        if (score == Score)
            return;

        Score = score;
        commitRelationshipStarts();
    }

    partial void OnScoreChanged(decimal value)
    {
        // An external score change (revert, redo) re-syncs the draft text.
        var text = decimal.ToInt32(value).ToString(System.Globalization.CultureInfo.CurrentCulture);
        // The guard avoids a redundant property change when the text already matches.
        if (ScoreText != text)
            ScoreText = text;
    }
}
