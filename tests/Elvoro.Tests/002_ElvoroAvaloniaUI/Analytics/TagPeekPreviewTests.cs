using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AppDomain.Library.Reading;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.TagReading;
using Xunit;

namespace Elvoro.Tests.Analytics;

/// <summary>The tag peek's reading view, shown in a headless window at the widths a user drags it to.</summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class TagPeekPreviewTests
{
    [Fact]
    public Task ReferencedInListStacksWhenThePeekIsNarrowAndWrapsWhenWide() => AnalyticsHeadless.Run(async () =>
    {
        var library = ProjectManager.CreateWithStarterContent(new MutationEvents(), ProjectTemplate.Novel).LibraryManager;
        var characters = library.Registry.Types.Items.First(type => type.Id == DefaultTagTypes.Character.Id);
        var hero = new CharacterTag(characters) { Name = "Hero" };
        var rival = new CharacterTag(characters) { Name = "Rival" };
        library.Registry.RegisterTag(hero);
        library.Registry.RegisterTag(rival);
        // The hero is named in the rival's "Enemy" field.
        var facts = new TagReadFactsProjector(library).Project(hero) with
        {
            ReverseRelationshipGroups = [new TagReadRelationshipGroup(Guid.NewGuid(), "Enemy", [new TagReadLink(rival.Id, "Rival", "Character", "#336699")])],
        };
        var view = new TagPreviewContentView { DataContext = new TagPeekViewModel(hero, facts) };
        var window = new Window { Width = 500, Height = 700, Content = view };
        window.Show();
        await Settle();
        var wrap = view.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "RenderedReferenceWrap");
        var stack = view.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "RenderedReferenceStack");
        Assert.Contains("w-narrow", view.Classes);
        Assert.False(wrap.IsVisible);
        Assert.True(stack.IsVisible);

        window.Width = 1200;
        await Settle();
        Assert.DoesNotContain("w-narrow", view.Classes);
        Assert.True(wrap.IsVisible);
        Assert.False(stack.IsVisible);
        window.Close();
    });

    private static async Task Settle()
    {
        for (var i = 0; i < 6; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
