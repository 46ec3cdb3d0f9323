using Avalonia.Controls;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Formatting;

public partial class FormattingToolbar
{
    private Button AlignCenterInlineButton = null!;
    private Button AlignJustifyInlineButton = null!;
    private Button AlignLeftInlineButton = null!;
    private Button AlignRightInlineButton = null!;
    private Button AlignCenterButton = null!;
    private Button AlignFlyoutButton = null!;
    private Button AlignJustifyButton = null!;
    private Button AlignLeftButton = null!;
    private Button AlignRightButton = null!;
    private Button BodyButton = null!;
    private Button BoldButton = null!;
    private Button BulletButton = null!;
    private Button CharacterButton = null!;
    private Button DialogueButton = null!;
    private Button Header1Button = null!;
    private Button Header2Button = null!;
    private Button Header3Button = null!;
    private Button HighlightButton = null!;
    private Button ItalicButton = null!;
    private Button ListButton = null!;
    private Button ListMenuButton = null!;
    private Button NumberedButton = null!;
    private Button ParentheticalButton = null!;
    private Button SceneBreakButton = null!;
    private Button SceneHeadingButton = null!;
    private Button ScreenActionButton = null!;
    private Button StrikethroughButton = null!;
    private Button StyleMenuButton = null!;
    private Button TextColorButton = null!;
    private Button TitleButton = null!;
    private Button TransitionButton = null!;
    private Button UnderlineButton = null!;
    private StackPanel PartRoot = null!;
    private StackPanel ScreenplayGroup = null!;
    private StackPanel AlignInlineGroup = null!;
    private StackPanel TextColorRecentRow = null!;
    private StackPanel HighlightRecentRow = null!;
    private TextBlock StyleLabelText = null!;
    private PhosphorIcon ListButtonGlyph = null!;
    private Border TextColorSwatchBar = null!;
    private Border HighlightSwatchBar = null!;

    /// <summary>
    /// Builds the toolbar in code (<see cref="BuildLayout"/>) and binds the named parts the
    /// handlers use; there is no markup file for this control.
    /// </summary>
    private void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            BuildLayout(this);

        var scope = NameScope.GetNameScope(this);
        T Part<T>(string name) where T : class =>
            scope?.Find<T>(name) ?? throw new InvalidOperationException($"Formatting toolbar part '{name}' was not built.");

        AlignCenterInlineButton = Part<Button>(nameof(AlignCenterInlineButton));
        AlignJustifyInlineButton = Part<Button>(nameof(AlignJustifyInlineButton));
        AlignLeftInlineButton = Part<Button>(nameof(AlignLeftInlineButton));
        AlignRightInlineButton = Part<Button>(nameof(AlignRightInlineButton));
        AlignCenterButton = Part<Button>(nameof(AlignCenterButton));
        AlignFlyoutButton = Part<Button>(nameof(AlignFlyoutButton));
        AlignJustifyButton = Part<Button>(nameof(AlignJustifyButton));
        AlignLeftButton = Part<Button>(nameof(AlignLeftButton));
        AlignRightButton = Part<Button>(nameof(AlignRightButton));
        BodyButton = Part<Button>(nameof(BodyButton));
        BoldButton = Part<Button>(nameof(BoldButton));
        BulletButton = Part<Button>(nameof(BulletButton));
        CharacterButton = Part<Button>(nameof(CharacterButton));
        DialogueButton = Part<Button>(nameof(DialogueButton));
        Header1Button = Part<Button>(nameof(Header1Button));
        Header2Button = Part<Button>(nameof(Header2Button));
        Header3Button = Part<Button>(nameof(Header3Button));
        HighlightButton = Part<Button>(nameof(HighlightButton));
        ItalicButton = Part<Button>(nameof(ItalicButton));
        ListButton = Part<Button>(nameof(ListButton));
        ListMenuButton = Part<Button>(nameof(ListMenuButton));
        NumberedButton = Part<Button>(nameof(NumberedButton));
        ParentheticalButton = Part<Button>(nameof(ParentheticalButton));
        SceneBreakButton = Part<Button>(nameof(SceneBreakButton));
        SceneHeadingButton = Part<Button>(nameof(SceneHeadingButton));
        ScreenActionButton = Part<Button>(nameof(ScreenActionButton));
        StrikethroughButton = Part<Button>(nameof(StrikethroughButton));
        StyleMenuButton = Part<Button>(nameof(StyleMenuButton));
        TextColorButton = Part<Button>(nameof(TextColorButton));
        TitleButton = Part<Button>(nameof(TitleButton));
        TransitionButton = Part<Button>(nameof(TransitionButton));
        UnderlineButton = Part<Button>(nameof(UnderlineButton));
        PartRoot = Part<StackPanel>(nameof(PartRoot));
        ScreenplayGroup = Part<StackPanel>(nameof(ScreenplayGroup));
        AlignInlineGroup = Part<StackPanel>(nameof(AlignInlineGroup));
        TextColorRecentRow = Part<StackPanel>(nameof(TextColorRecentRow));
        HighlightRecentRow = Part<StackPanel>(nameof(HighlightRecentRow));
        StyleLabelText = Part<TextBlock>(nameof(StyleLabelText));
        ListButtonGlyph = Part<PhosphorIcon>(nameof(ListButtonGlyph));
        TextColorSwatchBar = Part<Border>(nameof(TextColorSwatchBar));
        HighlightSwatchBar = Part<Border>(nameof(HighlightSwatchBar));
    }
}
