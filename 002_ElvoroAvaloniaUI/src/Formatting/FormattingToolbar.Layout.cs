/*
 * Builds the formatting toolbar's whole visual tree in code and sets it as the toolbar's content.
 * The result is a horizontal row holding a paragraph-style menu, character-format buttons, text
 * colour and highlight buttons with palette flyouts, list buttons, and alignment in both a compact
 * flyout form and an inline form. Local helper functions create and name the controls. They
 * register each name in one NameScope, which is attached to the root and completed only after
 * every element exists. Styles added to the root decide visibility: ancestor classes switch
 * between the compact and inline alignment, and can hide whole groups. Every click handler is an
 * instance method of the toolbar passed in as root.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Formatting
{
    public partial class FormattingToolbar : UserControl
    {
        /// <summary>
        /// Creates every child control, adds the toolbar's styles and assigns root.Content, so it
        /// should run once per toolbar instance. A second run would build a fresh tree and a fresh
        /// name scope.
        /// </summary>
        private static void BuildLayout(FormattingToolbar root)
        {
            // Every Named call registers into this scope. Registering a different element under a
            // name already taken fails, so each name below must be unique.
            var nameScope = new NameScope();

            // Sets the element's Name, which selectors such as Name("ListMenuButton") match on,
            // and records it in the scope. It returns the element so creation and naming fit in
            // one expression.
            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                nameScope.Register(name, element);
                return element;
            }

            // A null name leaves the button unnamed and unregistered, as for the palette's Clear
            // and Custom entries. A null click attaches no handler, as for buttons whose only job
            // is opening a Flyout.
            Button ToolButton(string? name, object? content, EventHandler<RoutedEventArgs>? click, params string[] classes)
            {
                var button = new Button();
                if (name != null)
                    Named(button, name);
                button.Classes.AddRange(classes);
                button.Content = content;
                if (click != null)
                    button.Click += click;
                return button;
            }

            // A 2-pixel strip as wide as StyleMenuBaseFontSize. No background is set here; the
            // name lets the strip be reached through the name scope.
            Border SwatchBar(string name) =>
                Named(new Border
                {
                    Height = 2,
                    Width = StyleMenuBaseFontSize,
                    CornerRadius = new CornerRadius(1)
                }, name);

            // Builds the right-click palette shared by text colour and highlight. From top to
            // bottom it holds a named recent row that starts empty, a wrapping block of chips, a
            // rule, Clear and Custom. Clear reuses swatchClick but leaves Tag unset, while each
            // chip's Tag holds its hex string, so Tag is what separates Clear from a chip inside
            // the handler.
            Flyout PaletteFlyout(string recentRowName, EventHandler opened, EventHandler<RoutedEventArgs> swatchClick,
                EventHandler<RoutedEventArgs> customClick, params (string Hex, string Label)[] swatches)
            {
                var recentRow = Named(new StackPanel { Orientation = Orientation.Horizontal }, recentRowName);
                // The 140 MaxWidth makes the chips wrap onto extra rows instead of widening the
                // menu.
                var chips = new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    MaxWidth = 140,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // Chips appear in the same order as the swatches argument.
                foreach (var (hex, label) in swatches)
                    chips.Children.Add(SwatchChip(hex, label, swatchClick));

                var custom = ToolButton(null, "Custom\u2026", customClick, "tool");
                ToolTip.SetTip(custom, "Pick any colour");

                var menu = Menu(4, 150);
                menu.Children.Add(recentRow);
                menu.Children.Add(chips);
                menu.Children.Add(Rule("menu-rule"));
                menu.Children.Add(ToolButton(null, "Clear", swatchClick, "tool"));
                menu.Children.Add(custom);

                // The opened handler runs each time the flyout opens.
                var flyout = new Flyout { Placement = PlacementMode.Bottom, Content = menu };
                flyout.Opened += opened;
                return flyout;
            }

            // Styles
            root.Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters = { new Setter(InputElement.FocusableProperty, false) }
            });
            // These four rules form a width switch. By default the compact alignment button
            // (group-compact) shows and the inline group (group-inline) is hidden. Inside a Grid
            // carrying w-xwide the two swap. The w-xwide rules come after the defaults because a
            // later matching style in the same collection wins, so reordering them would break the
            // switch.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("group-compact"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, true) }
            });
            root.Styles.Add(new Style(x => x.OfType<StackPanel>().Class("group-inline"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });
            root.Styles.Add(new Style(x => x.OfType<Grid>().Class("w-xwide").Descendant().OfType<Button>().Class("group-compact"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });
            root.Styles.Add(new Style(x => x.OfType<Grid>().Class("w-xwide").Descendant().OfType<StackPanel>().Class("group-inline"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, true) }
            });
            // A StackPanel ancestor with class hide-formatting hides the style menu, the character
            // and colour buttons, and both alignment forms. This rule is added after the w-xwide
            // rule that shows AlignInlineGroup, so hiding still wins on a wide layout.
            root.Styles.Add(new Style(_ => Selectors.Or(
                HiddenBy("hide-formatting", typeof(Button), "StyleMenuButton"),
                HiddenBy("hide-formatting", typeof(Button), "BoldButton"),
                HiddenBy("hide-formatting", typeof(Button), "ItalicButton"),
                HiddenBy("hide-formatting", typeof(Button), "UnderlineButton"),
                HiddenBy("hide-formatting", typeof(Button), "StrikethroughButton"),
                HiddenBy("hide-formatting", typeof(Button), "TextColorButton"),
                HiddenBy("hide-formatting", typeof(Button), "HighlightButton"),
                HiddenBy("hide-formatting", typeof(Button), "AlignFlyoutButton"),
                HiddenBy("hide-formatting", typeof(StackPanel), "AlignInlineGroup")))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });
            // Hides both halves of the list split control together, so the glyph button and its
            // caret never show apart.
            root.Styles.Add(new Style(_ => Selectors.Or(
                HiddenBy("hide-lists", typeof(Button), "ListButton"),
                HiddenBy("hide-lists", typeof(Button), "ListMenuButton")))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });
            // Strips the caret half of the list split control down to a flat, borderless, narrow
            // target.
            root.Styles.Add(new Style(x => x.OfType<Button>().Name("ListMenuButton"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 1)),
                }
            });
            // The hover colour goes on the template's ContentPresenter, not the Button. The value
            // is a dynamic resource, so it follows changes to ChromeHoverBrush.
            root.Styles.Add(new Style(x => x.OfType<Button>().Name("ListMenuButton").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ChromeHoverBrush")) }
            });

            // The top-level row. Children are appended in display order, and the row becomes
            // root.Content at the end.
            var partRoot = Named(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 }, "PartRoot");

            // Paragraph style menu
            var sceneBreakButton = ToolButton("SceneBreakButton", "Scene break", root.OnSceneBreakClick, "tool");
            ToolTip.SetTip(sceneBreakButton, "A centered * * * separator between scenes");

            var screenplayHeader = new TextBlock { Text = "SCREENPLAY", Margin = new Thickness(4, 2) };
            screenplayHeader.Classes.Add("header-group");

            // The group carries its own leading rule and header, so anything that acts on
            // ScreenplayGroup by name also affects that rule and header.
            var screenplayGroup = Named(new StackPanel { Spacing = 2 }, "ScreenplayGroup");
            screenplayGroup.Classes.Add("menu");
            screenplayGroup.Children.Add(Rule("menu-rule"));
            screenplayGroup.Children.Add(screenplayHeader);
            screenplayGroup.Children.Add(ToolButton("SceneHeadingButton", "Scene Heading", root.OnSceneHeadingClick, "tool"));
            screenplayGroup.Children.Add(ToolButton("ScreenActionButton", "Action", root.OnScreenActionClick, "tool"));
            screenplayGroup.Children.Add(ToolButton("CharacterButton", "Character", root.OnCharacterClick, "tool"));
            screenplayGroup.Children.Add(ToolButton("DialogueButton", "Dialogue", root.OnDialogueClick, "tool"));
            screenplayGroup.Children.Add(ToolButton("ParentheticalButton", "Parenthetical", root.OnParentheticalClick, "tool"));
            screenplayGroup.Children.Add(ToolButton("TransitionButton", "Transition", root.OnTransitionClick, "tool"));

            var styleMenu = Menu(2, 180);
            styleMenu.Children.Add(ToolButton("BodyButton", "Body", root.OnBodyClick, "tool"));
            styleMenu.Children.Add(ToolButton("TitleButton", "Title", root.OnTitleClick, "tool"));
            styleMenu.Children.Add(ToolButton("Header1Button", "Heading 1", root.OnHeader1Click, "tool"));
            styleMenu.Children.Add(ToolButton("Header2Button", "Heading 2", root.OnHeader2Click, "tool"));
            styleMenu.Children.Add(ToolButton("Header3Button", "Heading 3", root.OnHeader3Click, "tool"));
            styleMenu.Children.Add(Rule("menu-rule"));
            styleMenu.Children.Add(sceneBreakButton);
            styleMenu.Children.Add(screenplayGroup);

            // The label starts as "Body", matching the first entry in the style menu. Its column
            // takes leftover width and trims with an ellipsis when the text is too long.
            var styleLabelText = Named(new TextBlock
            {
                Text = "Body",
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            }, "StyleLabelText");
            Grid.SetColumn(styleLabelText, 0);

            var styleCaret = new TextBlock
            {
                Text = "▾",
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.6
            };
            Grid.SetColumn(styleCaret, 1);

            // "*,Auto" sizes the caret to its glyph and gives the label the rest. Together with
            // Stretch content alignment and MinWidth 112, this pins the caret to the button's
            // right edge.
            var styleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            styleGrid.Children.Add(styleLabelText);
            styleGrid.Children.Add(styleCaret);

            // No click handler is attached; clicking opens the Flyout assigned below.
            var styleMenuButton = ToolButton("StyleMenuButton", styleGrid, null, "tool", "compact-control", "filter-control");
            styleMenuButton.MinWidth = 112;
            styleMenuButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            ToolTip.SetTip(styleMenuButton, "Paragraph style");
            styleMenuButton.Flyout = new Flyout { Placement = PlacementMode.Bottom, Content = styleMenu };

            partRoot.Children.Add(styleMenuButton);
            partRoot.Children.Add(Rule("separator"));

            // Character formatting
            var boldButton = ToolButton("BoldButton", "B", root.OnBoldClick, "tool", "toolbar-glyph");
            // Bold and italic set the font on the button itself. Underline and strikethrough need
            // a TextBlock as content, because text decorations are set on the TextBlock.
            boldButton.FontWeight = FontWeight.Bold;
            partRoot.Children.Add(boldButton);

            var italicButton = ToolButton("ItalicButton", "I", root.OnItalicClick, "tool", "toolbar-glyph");
            italicButton.FontStyle = FontStyle.Italic;
            partRoot.Children.Add(italicButton);

            partRoot.Children.Add(ToolButton("UnderlineButton",
                new TextBlock { Text = "U", TextDecorations = TextDecorations.Underline },
                root.OnUnderlineClick, "tool", "toolbar-glyph"));

            var strikethroughButton = ToolButton("StrikethroughButton",
                new TextBlock { Text = "S", TextDecorations = TextDecorations.Strikethrough },
                root.OnStrikethroughClick, "tool", "toolbar-glyph");
            ToolTip.SetTip(strikethroughButton, "Strikethrough");
            partRoot.Children.Add(strikethroughButton);

            // Text colour
            var textColorContent = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 1,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            textColorContent.Children.Add(new TextBlock
            {
                Text = "A",
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            textColorContent.Children.Add(SwatchBar("TextColorSwatchBar"));

            // Left-click applies the colour through OnTextColorApplyClick. The palette is a
            // ContextFlyout, so it opens on right-click, as the tooltip says.
            var textColorButton = ToolButton("TextColorButton", textColorContent, root.OnTextColorApplyClick, "tool", "toolbar-glyph");
            ToolTip.SetTip(textColorButton, "Apply text color. Right-click to choose");
            // Five fixed text colours. Each pair becomes a chip whose Tag is the hex string and
            // whose tooltip and accessible name are the label.
            textColorButton.ContextFlyout = PaletteFlyout("TextColorRecentRow",
                root.OnTextColorPaletteOpened, root.OnTextColorSwatchClick, root.OnTextColorCustomClick,
                ("#C1674B", "Terracotta"),
                ("#8E5A82", "Plum"),
                ("#B08344", "Caramel"),
                ("#5F7D5B", "Sage"),
                ("#5A6B7D", "Slate"));
            partRoot.Children.Add(textColorButton);

            // Highlight
            var highlightIcon = Icon("IconHighlight");
            highlightIcon.HorizontalAlignment = HorizontalAlignment.Center;

            var highlightContent = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 1,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            highlightContent.Children.Add(highlightIcon);
            highlightContent.Children.Add(SwatchBar("HighlightSwatchBar"));

            var highlightButton = ToolButton("HighlightButton", highlightContent, root.OnHighlightApplyClick, "tool", "toolbar-glyph");
            ToolTip.SetTip(highlightButton, "Apply highlight. Right-click to choose");
            // The content is only an icon and a strip, so the accessible name is set explicitly.
            AutomationProperties.SetName(highlightButton, "Highlight");
            // The same palette layout as text colour, with four highlight swatches and the
            // highlight handlers.
            highlightButton.ContextFlyout = PaletteFlyout("HighlightRecentRow",
                root.OnHighlightPaletteOpened, root.OnHighlightSwatchClick, root.OnHighlightCustomClick,
                ("#9C8A52", "Soft Yellow"),
                ("#A97862", "Soft Peach"),
                ("#5F9484", "Soft Mint"),
                ("#8377A6", "Soft Lavender"));
            partRoot.Children.Add(highlightButton);

            partRoot.Children.Add(Rule("separator"));

            // Lists
            var listButton = ToolButton("ListButton", Named(new PhosphorIcon(), "ListButtonGlyph"), root.OnListApplyClick, "tool", "toolbar-glyph");
            ToolTip.SetTip(listButton, "Toggle bullet list. Use the dropdown to choose bullet or numbered");
            partRoot.Children.Add(listButton);

            var listMenu = Menu(2, 130);
            listMenu.Children.Add(ToolButton("BulletButton", IconLabel("IconListBullets", "Bullets"), root.OnBulletClick, "tool"));
            listMenu.Children.Add(ToolButton("NumberedButton", IconLabel("IconListNumbers", "Numbered"), root.OnNumberedClick, "tool"));

            var listCaret = Icon("IconCaretDown");
            listCaret.FontSize = 10;
            listCaret.Opacity = 0.6;

            // The caret half of the split control. It has no click handler, opens the
            // bullet/numbered menu, and takes the flat look from the ListMenuButton styles.
            var listMenuButton = ToolButton("ListMenuButton", listCaret, null, "tool", "split-button-caret");
            ToolTip.SetTip(listMenuButton, "Bullet or numbered list");
            listMenuButton.Flyout = new Flyout { Placement = PlacementMode.Bottom, Content = listMenu };
            partRoot.Children.Add(listMenuButton);

            partRoot.Children.Add(Rule("separator"));

            // Alignment (compact)
            var alignMenu = Menu(2, 150);
            alignMenu.Children.Add(ToolButton("AlignLeftButton", IconLabel("IconAlignLeft", "Left"), root.OnAlignLeftClick, "tool"));
            alignMenu.Children.Add(ToolButton("AlignCenterButton", IconLabel("IconAlignCenter", "Center"), root.OnAlignCenterClick, "tool"));
            alignMenu.Children.Add(ToolButton("AlignRightButton", IconLabel("IconAlignRight", "Right"), root.OnAlignRightClick, "tool"));
            alignMenu.Children.Add(ToolButton("AlignJustifyButton", IconLabel("IconAlignJustify", "Justify"), root.OnAlignJustifyClick, "tool"));

            // Marked group-compact, so it shows by default and is hidden inside a w-xwide Grid.
            // Its icon is always the left-align icon.
            var alignFlyoutButton = ToolButton("AlignFlyoutButton", Icon("IconAlignLeft"), null, "tool", "group-compact", "toolbar-glyph");
            ToolTip.SetTip(alignFlyoutButton, "Alignment");
            AutomationProperties.SetName(alignFlyoutButton, "Alignment");
            alignFlyoutButton.Flyout = new Flyout { Placement = PlacementMode.Bottom, Content = alignMenu };
            partRoot.Children.Add(alignFlyoutButton);

            // Alignment (inline)
            Button InlineAlignButton(string name, string iconKey, string label, EventHandler<RoutedEventArgs> click)
            {
                // Each inline button is icon-only, so one label serves as both the tooltip and the
                // accessible name. These buttons share the alignment handlers with the compact
                // menu entries.
                var button = ToolButton(name, Icon(iconKey), click, "tool", "toolbar-glyph");
                ToolTip.SetTip(button, label);
                AutomationProperties.SetName(button, label);
                return button;
            }

            // Marked group-inline, so it is hidden by default and shown inside a w-xwide Grid,
            // unless hide-formatting applies.
            var alignInlineGroup = Named(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 }, "AlignInlineGroup");
            alignInlineGroup.Classes.Add("group-inline");
            alignInlineGroup.Children.Add(InlineAlignButton("AlignLeftInlineButton", "IconAlignLeft", "Align left", root.OnAlignLeftClick));
            alignInlineGroup.Children.Add(InlineAlignButton("AlignCenterInlineButton", "IconAlignCenter", "Align center", root.OnAlignCenterClick));
            alignInlineGroup.Children.Add(InlineAlignButton("AlignRightInlineButton", "IconAlignRight", "Align right", root.OnAlignRightClick));
            alignInlineGroup.Children.Add(InlineAlignButton("AlignJustifyInlineButton", "IconAlignJustify", "Justify", root.OnAlignJustifyClick));
            partRoot.Children.Add(alignInlineGroup);

            root.Content = partRoot;

            // The scope is attached only after every element has been registered. Once Complete
            // runs, the scope accepts no further registrations, so any Named call added after this
            // point would fail.
            NameScope.SetNameScope(root, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Matches an element of the given type and name anywhere under a StackPanel with the given
        /// class. For example, HiddenBy("hide-lists", typeof(Button), "ListButton") matches a
        /// Button named ListButton inside a StackPanel classed hide-lists.
        /// </summary>
        private static Selector HiddenBy(string hideClass, Type type, string name) =>
            default(Selector).OfType<StackPanel>().Class(hideClass).Descendant().OfType(type).Name(name);

        /// <summary>
        /// An empty Border whose look comes entirely from its class, either menu-rule inside menus
        /// or separator in the toolbar row.
        /// </summary>
        private static Border Rule(string cssClass)
        {
            var border = new Border();
            border.Classes.Add(cssClass);
            return border;
        }

        /// <summary>
        /// Gives every dropdown panel the shared menu class along with its own spacing and minimum
        /// width.
        /// </summary>
        private static StackPanel Menu(double spacing, double minWidth)
        {
            var menu = new StackPanel { Spacing = spacing, MinWidth = minWidth };
            menu.Classes.Add("menu");
            return menu;
        }

        /// <summary>
        /// The icon is bound to an observable of the resource key rather than a value read once.
        /// The glyph therefore resolves from the tree the icon ends up in, and updates if that
        /// resource changes.
        /// </summary>
        private static PhosphorIcon Icon(string resourceKey)
        {
            var icon = new PhosphorIcon();
            icon.Bind(PhosphorIcon.IconProperty, icon.GetResourceObservable(resourceKey));
            return icon;
        }

        /// <summary>
        /// A 14-size icon followed by a text label, 6 apart, used for list and alignment menu
        /// entries.
        /// </summary>
        private static StackPanel IconLabel(string resourceKey, string text)
        {
            var icon = Icon(resourceKey);
            icon.FontSize = 14;

            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            panel.Children.Add(icon);
            panel.Children.Add(new TextBlock { Text = text });
            return panel;
        }

        /// <summary>
        /// Tag carries the hex string for the shared click handler, and the ColorSwatch shows the
        /// same colour at size 18. The label is used as both tooltip and accessible name, since the
        /// chip has no text.
        /// </summary>
        private static Button SwatchChip(string colorHex, string label, EventHandler<RoutedEventArgs> click)
        {
            var chip = new Button
            {
                Tag = colorHex,
                Content = new ColorSwatch { ColorHex = colorHex, Size = 18 }
            };
            chip.Classes.Add("swatch-chip");
            chip.Click += click;
            ToolTip.SetTip(chip, label);
            AutomationProperties.SetName(chip, label);
            return chip;
        }
    }
}
