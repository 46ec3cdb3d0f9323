/*
 * Pairs export detail, profile and text-alignment values with display labels in sealed records
 * implementing ILabeledChoice.
 */
using Elvoro.AppDomain.Export;
using Elvoro.AvaloniaUI.Shared.ViewModels;

namespace Elvoro.AvaloniaUI.Export.ViewModels;

/// <summary>
/// Record equality compares both members, so two choices with the same Detail but different labels
/// are not equal.
/// </summary>
public sealed record ExportDetailChoice(ExportDetail Detail, string Label) : ILabeledChoice;

public sealed record ExportProfileChoice(
    ExportDocumentProfile Profile,
    string Label) : ILabeledChoice;

public sealed record ExportAlignmentChoice(ExportTextAlignment Alignment, string Label) : ILabeledChoice;
