/*
 * Shows the program's commands under a filter box and closes with the chosen command, or with null
 * on Escape. Each edit of the box reruns Filter, which keeps the commands that contain every typed
 * word and selects the first match. Up and Down in the box move the selection, and Enter anywhere
 * or a tap on the list closes with the selected item.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;

namespace IxtaRo.App.Views;

/// <summary>The command palette: the program's commands, filtered as the user types; Enter or a click runs one.</summary>
public sealed class PaletteDialog : Window
{
    private readonly IReadOnlyList<MainWindow.AppCommand> commands;
    private readonly TextBox filter = new() { Watermark = "Type a command" };
    private readonly ListBox list = new() { Height = 360, Classes = { "tool-list" } };

    public PaletteDialog(IReadOnlyList<MainWindow.AppCommand> commands)
    {
        this.commands = commands;
        Title = "Command palette";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        list.ItemTemplate = new FuncDataTemplate<MainWindow.AppCommand>((command, _) =>
        {
            var row = new DockPanel { Margin = new Avalonia.Thickness(8, 5) };
            var keys = new TextBlock { Classes = { "mono" }, Text = command?.KeyText };
            DockPanel.SetDock(keys, Dock.Right);
            row.Children.Add(keys);
            row.Children.Add(new TextBlock { Text = command is null ? "" : command.Menu + ": " + command.Name });
            return row;
        });
        filter.TextChanged += (_, _) => Filter();
        filter.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Down && list.ItemCount > 0)
            {
                // This wraps from the last row to the first, and with no selection (-1) it lands
                // on row 0; with three rows and row 2 selected, (2+1)%3 = 0.
                list.SelectedIndex = (list.SelectedIndex + 1) % list.ItemCount;
                e.Handled = true;
            }
            else if (e.Key == Key.Up && list.ItemCount > 0)
            {
                // Adding ItemCount before the modulo keeps the index non-negative: with three rows
                // at row 0, (0+3-1)%3 = 2, the last row.
                list.SelectedIndex = (list.SelectedIndex + list.ItemCount - 1) % list.ItemCount;
                e.Handled = true;
            }
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // With no match SelectedItem is null, so Enter then ends the dialog just as Escape
                // does.
                Close(list.SelectedItem);
            }
            else if (e.Key == Key.Escape)
            {
                Close(null);
            }
        };
        list.Tapped += (_, _) => Close(list.SelectedItem);
        var body = new StackPanel { Margin = new Avalonia.Thickness(14), Spacing = 8 };
        body.Children.Add(filter);
        body.Children.Add(list);
        Content = body;
        // Runs once before opening, so the full list is shown with row 0 selected; an empty filter
        // gives no words, and All over no words is true for every command.
        Filter();
        Opened += (_, _) => filter.Focus();
    }

    private void Filter()
    {
        var words = (filter.Text ?? string.Empty).Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        // Words may match in any order and any case within "Menu Name", so "undo edit" matches a
        // command with menu Edit and name Undo.
        list.ItemsSource = commands.Where(c => words.All(w => (c.Menu + " " + c.Name).Contains(w, System.StringComparison.OrdinalIgnoreCase))).ToList();
        list.SelectedIndex = list.ItemCount > 0 ? 0 : -1;
    }
}
