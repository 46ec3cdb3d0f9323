/*
 * Headless UI checks that show one shared control in a window, click it with a synthesized mouse
 * press and release, wait for the UI to settle, then assert on the control's state. The click
 * point is the centre or an offset of a located visual, translated into the coordinates of the top
 * level that receives the input. Every check runs inside AnalyticsHeadless.Run and closes its
 * window at the end. One covers choosing the highlighted row of an open font picker; the other
 * checks that the icon badge of a tag picture still raises its edit event after the icon glyph is
 * cleared.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;
using Elvoro.Tests.Analytics;
using Xunit;

namespace Elvoro.Tests.Shell;

/// <summary>The shared controls the sections build on, shown in a headless window and worked with the mouse.</summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class SharedControlsTests
{
    [Fact]
    public Task ClickingTheFontTheOpenPickerHighlightsChoosesItAndClosesThePicker() => AnalyticsHeadless.Run(async () =>
    {
        var picker = new FontPickerControl { SelectedFontFamily = "Georgia" };
        var window = new Window { Width = 600, Height = 600, Content = picker };
        window.Show();
        picker.OpenFlyout();
        await ShellHarness.Settle();

        // Each open highlights the first choice, "(App default)".
        var row = ((Control)((Flyout)picker.FindControl<Button>("PickerButton")!.Flyout!).Content!)
            .GetVisualDescendants().OfType<ListBoxItem>().Single(item => item.IsSelected);
        // The flyout content lives in its own popup top level, so the press and release go to that
        // popup rather than the window, and the row's centre is translated into the popup's
        // coordinates.
        var popup = TopLevel.GetTopLevel(row)!;
        var at = row.TranslatePoint(new Point(row.Bounds.Width / 2, row.Bounds.Height / 2), popup)!.Value;
        popup.MouseDown(at, MouseButton.Left);
        popup.MouseUp(at, MouseButton.Left);
        await ShellHarness.Settle();

        // The highlighted row stands for the app default, which the picker stores as an empty
        // family name, so a successful click replaces the preset value with an empty string.
        Assert.Equal(string.Empty, picker.SelectedFontFamily);
        Assert.False(picker.IsFlyoutOpen);
        window.Close();
    });

    [Fact]
    public Task ATagPictureWhoseIconIsRemovedStillOffersItsIconBadgeToClick() => AnalyticsHeadless.Run(async () =>
    {
        var art = new TagIdentityArt { ProfileImage = new ImageAsset(AssetId.New()) { LocalPath = "portrait.png" }, IconGlyph = "Ph.Gear", CanEdit = true };
        var window = new Window { Width = 300, Height = 300, Content = art };
        window.Show();
        await ShellHarness.Settle();
        // The glyph is cleared only after the first settle, so the badge has already been laid out
        // once before the icon goes away.
        art.IconGlyph = null;
        var iconAsked = false;
        art.IconEditRequested += (_, _) => iconAsked = true;

        // Single fails if the template yields no badge or more than one border with that name.
        var badge = art.GetVisualDescendants().OfType<Border>().Single(border => border.Name == "PART_IconBadge");
        // The mouse is raised on the window, so a point 15 units into the badge is converted to
        // window coordinates.
        var at = badge.TranslatePoint(new Point(15, 15), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        await ShellHarness.Settle();

        Assert.True(iconAsked);
        window.Close();
    });
}
