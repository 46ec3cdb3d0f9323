using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Metadata;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Starting-structure picker for a new project.
/// Returns the choice, or null on cancel.
/// </summary>
internal sealed partial class NewProjectTemplateWindow : Window {
  /// <summary>The largest fraction of the working-area height the window may take.</summary>
  private const double MaxHeightScreenFraction = 0.9;

  public NewProjectTemplateWindow() {
    InitializeComponent();
    StructureChoice.ItemsSource = NewProjectChoice.Catalog;
    // Selecting the first entry up front keeps Create from ever seeing an empty selection.
    StructureChoice.SelectedIndex = 0;
  }

  internal ListBox StructurePicker => StructureChoice;

  /// <summary>
  /// The clamp runs after opening, when Screens and RenderScaling reflect the display the window is
  /// actually on.
  /// </summary>
  protected override void OnOpened(EventArgs e) {
    base.OnOpened(e);
    ClampToWorkingArea();
  }

  /// <summary>Caps the window at a fraction of the working area and keeps its top
  /// edge on screen, so a tall selection does not push the Create/Cancel buttons
  /// off the display.</summary>
  private void ClampToWorkingArea() {
    if (Screens.Primary?.WorkingArea is not { } area) {
      return;
    }
    // WorkingArea is in physical pixels while MaxHeight is in device-independent units, so the
    // product is divided by RenderScaling; e.g. a 2160-pixel area at 2.0 scaling gives 2160 * 0.9
    // / 2 = 972. Math.Max keeps the cap from falling below MinHeight.
    MaxHeight = Math.Max(MinHeight, (area.Height * MaxHeightScreenFraction) / RenderScaling);
    // Position and WorkingArea are both in physical pixels, so they compare directly; only the top
    // edge is pulled back on screen.
    if (Position.Y < area.Y) {
      Position = new PixelPoint(Position.X, area.Y);
    }
  }

  private void OnCreateClicked(object? sender, RoutedEventArgs e) {
    if (StructureChoice.SelectedItem is not NewProjectChoice choice) {
      throw new InvalidOperationException("The New Project chooser always has a starting structure selected.");
    }
    Close(choice.Selection);
  }

  private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close(null);
}
