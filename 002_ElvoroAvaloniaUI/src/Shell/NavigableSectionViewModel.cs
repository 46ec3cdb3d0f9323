using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AvaloniaUI.Shared.ViewModels;

namespace Elvoro.AvaloniaUI.Shell;

/// <summary>
/// Base of the shell's top-level sections (Analytics, Corkboard, Map, Beta Reading): an undoable
/// surface that the shell activates and tears down, and that can ask the shell to switch to
/// another section through <see cref="NavigationRequested"/>.
/// </summary>
public abstract class NavigableSectionViewModel : UndoableViewModelBase
{
    /// <param name="navigableSections">The section keys this section may send the shell to; its
    /// own key comes first.</param>
    /// <param name="ownSection">This section's own key.</param>
    protected NavigableSectionViewModel(IReadOnlyList<string> navigableSections, string ownSection)
    {
        ArgumentNullException.ThrowIfNull(navigableSections);
        ArgumentException.ThrowIfNullOrWhiteSpace(ownSection);
        NavigableSections = navigableSections;
        OwnSection = ownSection;
    }

    /// <summary>The section keys this section may ask the shell to show.</summary>
    public IReadOnlyList<string> NavigableSections { get; }

    /// <summary>This section's own key.</summary>
    public string OwnSection { get; }

    /// <summary>The name this section shows for itself.</summary>
    public string SectionName => GetOwnSectionName();

    /// <summary>Raised with a section key when this section asks the shell to switch to it.</summary>
    public event Action<string>? NavigationRequested;

    /// <summary>
    /// Asks the shell to show <paramref name="section"/>. A key outside
    /// <see cref="NavigableSections"/>, or this section's own key, raises nothing.
    /// </summary>
    protected void RequestSection(string section)
    {
        if (string.Equals(section, OwnSection, StringComparison.Ordinal) ||
            !NavigableSections.Contains(section, StringComparer.Ordinal))
        {
            return;
        }

        NavigationRequested?.Invoke(section);
    }

    /// <summary>The name this section shows for itself.</summary>
    protected abstract string GetOwnSectionName();

    /// <summary>Called when the shell shows this section.</summary>
    public virtual void OnActivated()
    {
    }

    /// <summary>Called when the shell leaves this section for another.</summary>
    public virtual void OnDeactivated()
    {
    }

    /// <summary>Releases the section's subscriptions when its project scope closes.</summary>
    public virtual void Teardown()
    {
    }
}
