using System.Collections.Generic;
using System.Linq;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

// Aggregate view of Beta Reading metrics, one section per scope.
public sealed class BetaMetricsOverviewVm
{
	public BetaMetricsOverviewVm(string factsText, IReadOnlyList<BetaMetricOverviewSectionVm> sections)
	{
		FactsText = factsText;
		Sections = sections;
	}

	public string FactsText { get; }
	public IReadOnlyList<BetaMetricOverviewSectionVm> Sections { get; }

	/// <summary>
	/// A list of sections that all have zero rows still counts as having no sections, so empty
	/// scopes never show the overview.
	/// </summary>
	public bool HasSections => Sections.Any(section => section.HasMetricRows);
}
