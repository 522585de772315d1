/*
 * Builds, in code rather than markup, the controls for two kinds of wizard list rows: picker cards
 * bound to an item exposing Name, SizeText, Thumbnail, HasThumbnail, AttributionText and
 * IsSelected, and compact chips bound to a Value. Every call yields a new control tree whose
 * bindings resolve against that row's DataContext. The picker card reaches past its own row item
 * to the enclosing UserControl's DataContext for the select command and passes the row item as the
 * parameter. The chip panel builder supplies the vertical stack that holds the chips.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Wizard.Views
{
    public partial class CharacterWizardView : UserControl
    {
        /// <summary>
        /// One picker card: preview thumbnail (or a folder placeholder when
        /// absent) above the name, the size and, when known, the attribution.
        /// The "active" class marks the selected row.
        /// </summary>
        private Control BuildPickerRow()
        {
            // When the theme resource is not found, Theme is set to null and the button keeps its
            // default look. The command binding walks the logical tree to the nearest UserControl,
            // because the button's own DataContext is the row item and holds no such command. The
            // "." binding then hands that row item to the command.
            var chip = new Button
            {
                Theme = this.TryFindResource("TaldevanListItemButton", out var theme) ? theme as ControlTheme : null,
                Width = 220,
                Height = 196,
                Padding = new Thickness(10),
                Margin = new Thickness(6),
                [!Button.CommandProperty] = new Avalonia.Data.Binding("DataContext.SelectCharacterWizardOfficialVrmModelCommand")
                {
                    Mode = Avalonia.Data.BindingMode.OneWay,
                    RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl),
                        Tree = Avalonia.Data.TreeType.Logical,
                    }
                },
                [!Button.CommandParameterProperty] = new Avalonia.Data.Binding(".")
            };
            // The "active" class is added and removed as IsSelected changes, so selection styling
            // follows the view model without a handler here.
            chip.BindClass("active", new Avalonia.Data.Binding("IsSelected"), null);

            var thumbnailFrame = new Border
            {
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                BorderThickness = new Thickness(1),
            };
            // GetResourceObservable keeps these brushes tied to the resource, so a later change
            // such as a theme variant switch updates them instead of keeping a one-time lookup.
            thumbnailFrame.Bind(Border.BackgroundProperty, thumbnailFrame.GetResourceObservable("TaldevanBrushSurfacePreview"));
            thumbnailFrame.Bind(Border.BorderBrushProperty, thumbnailFrame.GetResourceObservable("TaldevanBrushBorderPreview"));

            var folderIcon = new FluentIcons.Avalonia.SymbolIcon
            {
                Symbol = FluentIcons.Common.Symbol.Folder,
                IconVariant = FluentIcons.Common.IconVariant.Regular,
                FontSize = 16,
                [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("!HasThumbnail"),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            folderIcon.Bind(TemplatedControl.ForegroundProperty, folderIcon.GetResourceObservable("TaldevanBrushTextFaint"));

            // The image and the folder icon share one grid cell and bind to HasThumbnail and its
            // negation, so when that flag is a plain bool exactly one of them is visible.
            thumbnailFrame.Child = new Grid
            {
                Children =
                {
                    new Image
                    {
                        // UniformToFill may overflow the frame; the frame's ClipToBounds crops the
                        // excess to the rounded border.
                        Stretch = Stretch.UniformToFill,
                        [!Image.SourceProperty] = new Avalonia.Data.Binding("Thumbnail"),
                        [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("HasThumbnail"),
                    },
                    folderIcon,
                }
            };

            // The thumbnail frame sets no Grid.Row, so it falls into row 0 of 104 px. With a 196
            // px button and 10 px padding on each side, 176 px remain; after the thumbnail and
            // three 5 px gaps, about 57 px are left for the three text rows. The name row takes
            // its foreground from the Button in the visual tree, so it follows whatever colour the
            // button's theme or the active class assigns.
            chip.Content = new Grid
            {
                RowDefinitions = new RowDefinitions("104,Auto,Auto,Auto"),
                RowSpacing = 5,
                Children =
                {
                    thumbnailFrame,
                    new TextBlock
                    {
                        [Grid.RowProperty] = 1,
                        Classes = { "taldevan-section-title" },
                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Name"),
                        [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding("Foreground")
                        {
                            RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
                            {
                                AncestorType = typeof(Button),
                                Tree = Avalonia.Data.TreeType.Visual,
                            }
                        },
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                    new TextBlock
                    {
                        [Grid.RowProperty] = 2,
                        Classes = { "taldevan-hint" },
                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("SizeText"),
                    },
                    new TextBlock
                    {
                        [Grid.RowProperty] = 3,
                        Classes = { "taldevan-hint" },
                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("AttributionText"),
                        [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("HasAttributionText"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    }
                }
            };

            return chip;
        }

        /// <summary>
        /// Items panel for the chips: a vertical stack with 6px spacing.
        /// </summary>
        private static ITemplate<Panel?> BuildChipPanel()
        {
            // FuncTemplate runs the lambda on each build, so every items control gets its own
            // StackPanel instead of sharing one.
            return new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 6 });
        }

        /// <summary>
        /// One chip: a single-line display name in the compact "wizard-chip"
        /// style, starting out with the entering class.
        /// </summary>
        private Control BuildChipRow()
        {
            // The chip starts with the entering class, and the handler subscribed below runs once
            // the chip is attached to the visual tree.
            var chip = new Border
            {
                Classes = { "wizard-chip", CharacterWizardChipEnteringClass },
            };
            chip.AttachedToVisualTree += OnWizardChipAttachedToVisualTree;
            // MaxWidth together with MaxLines 1 and CharacterEllipsis keeps a long value to one
            // trimmed line of at most 240 px.
            chip.Child = new TextBlock
            {
                Classes = { "taldevan-hint" },
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Value"),
                MaxWidth = 240,
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            return chip;
        }

    }
}
