/*
 * Dialog that returns the user's choice as its close result: Cancel closes it with false and
 * Export with true. Initialize sets an export view model as the data context.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Export.ViewModels;

namespace Elvoro.AvaloniaUI.Dialogs;

public partial class ExportOptionsWindow : Window
{
    private readonly Button _cancelButton;
    private readonly Button _exportButton;

    public ExportOptionsWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent has loaded the markup, so the named buttons exist. A
        // missing name throws instead of leaving a null field.
        _cancelButton = this.Require<Button>("CancelButton");
        _exportButton = this.Require<Button>("ExportButton");
        _cancelButton.Click += (_, _) => Close(false);
        _exportButton.Click += (_, _) => Close(true);
    }

    public void Initialize(ExportViewModel export, ExportSettingsTarget target)
    {
        ArgumentNullException.ThrowIfNull(export);
        DataContext = export;
    }

    private T Require<T>(string name) where T : Control =>
        this.FindControl<T>(name) is { } control
        ? control
        : throw new InvalidOperationException($"{name} was not found in ExportOptionsWindow.");
}
