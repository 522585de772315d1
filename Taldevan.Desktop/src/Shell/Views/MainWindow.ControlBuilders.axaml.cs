/*
 * Builds two pieces of window UI in code rather than markup: a sidebar navigation button whose
 * icon, label, active state and command all come from bindings, and a modal alert dialog. The
 * button expects its DataContext to be a nav item exposing Active, Symbol and Label, and it sends
 * that item to the window's navigate-home command. The alert dialog is owned by this window, and
 * awaiting it blocks the caller until the user closes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Shell.Ports;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.Shell.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns an unbound template; the caller's DataContext (the nav item) drives every binding
    /// set here.
    /// </summary>
    private Button BuildSidebarNavItemButton()
    {
        var button = new Button
        {
            Theme = this.FindResource("TaldevanSidebarNavButton") as ControlTheme
        };
        button.Classes.Add("home-nav-item");
        // The "active" style class is added or removed as the item's Active value changes.
        button.BindClass("active", new Binding("Active"), null);
        // The command is found on the window's DataContext, because the button's own DataContext
        // is the nav item; a button built in code has no name scope to look the window up by name.
        button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateHomeCommand") { Source = this });
        // A path-less Binding yields the DataContext itself, so the command receives the whole nav
        // item as its parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // Column 0 holds the 20 px icon and column 2 the label; column 1 is left empty as a fixed
        // 14 px gap.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(20, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(14, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        button.Content = grid;

        var icon = new SymbolIcon
        {
            IconVariant = IconVariant.Regular,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(SymbolIcon.SymbolProperty, new Binding("Symbol"));
        icon.Classes.Add("taldevan-sidebar-nav-icon");
        grid.Children.Add(icon);

        var label = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 2);
        label.Classes.Add("taldevan-sidebar-nav-label");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        return button;
    }

    private async Task ShowWindowAlertAsync(UserAlertView alert)
    {
        // Width stays fixed at 420 while SizeToContent lets the height grow to fit wrapped title
        // and message text.
        var dialog = new Window
        {
            Title = alert.Title,
            Width = 420,
            MinWidth = 360,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false
        };
        AttachLocalPushToTalkWindow(dialog);

        var okButton = new Button
        {
            Content = "OK",
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 92,
            Padding = new Thickness(18, 6)
        };
        // Closing the dialog is what completes the ShowDialog task awaited at the end.
        okButton.Click += (_, _) => dialog.Close();

        dialog.Content = new Border
        {
            Padding = new Thickness(22),
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = alert.Title,
                        FontSize = 18,
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = alert.Message,
                        Opacity = 0.86,
                        TextWrapping = TextWrapping.Wrap
                    },
                    okButton
                }
            }
        };

        // ConfigureAwait(true) keeps the continuation on the UI thread, so callers can touch
        // controls after the await.
        await dialog.ShowDialog(this).ConfigureAwait(true);
    }
}
