/*
 * Builds a modal window with a title, a selectable wrapped message, an optional answer box and a
 * row of buttons, and closes with an index. Each button closes with its own index, the first one
 * also answers Enter, and Cancel closes with -1. AskAsync, ShowAsync and ChooseAsync create the
 * window through the private constructor, await ShowDialog and turn that index into a text answer,
 * nothing or a choice.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace IxtaRo.App.Views;

/// <summary>The plainest prompts: a message with buttons, optionally with a text box for an answer.</summary>
public sealed class PromptDialog : Window
{
    private PromptDialog(string title, string message, TextBox? answer, string[] buttons, bool cancellable = true)
    {
        Title = title;
        Width = 540;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        for (var i = 0; i < buttons.Length; i++)
        {
            // Each click handler needs its own copy because the loop variable is shared by all
            // iterations; without it every button would close with buttons.Length.
            var index = i;
            var button = new Button { Content = buttons[i], Classes = { i == 0 ? "primary" : "tool" }, IsDefault = i == 0 };
            button.Click += (_, _) => Close(index);
            row.Children.Add(button);
        }
        // IsCancel lets Escape press this button, closing with -1, but only when it is in the row;
        // ShowAsync leaves it out, so OK is its only button.
        var cancel = new Button { Content = "Cancel", Classes = { "tool" }, IsCancel = true };
        cancel.Click += (_, _) => Close(-1);
        if (cancellable)
        {
            row.Children.Add(cancel);
        }

        var body = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 14 };
        body.Children.Add(new TextBlock { Classes = { "panel-title" }, Text = title });
        body.Children.Add(new SelectableTextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxHeight = 420 });
        if (answer is not null)
        {
            body.Children.Add(answer);
        }
        body.Children.Add(row);
        Content = body;
        Opened += (_, _) => answer?.Focus();
    }

    /// <summary>Asks for a line of text; null when cancelled.</summary>
    public static async Task<string?> AskAsync(Window owner, string title, string message, bool secret = false)
    {
        // With secret set, input is masked with a bullet; otherwise PasswordChar stays at the
        // default char and text shows as typed.
        var box = new TextBox { PasswordChar = secret ? '•' : default };
        var dialog = new PromptDialog(title, message, box, ["OK"]);
        // Enter in the box closes with 0, the same result as clicking OK.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                dialog.Close(0);
            }
        };
        // Only a close with 0 gives an answer, and an empty box then gives "" rather than null;
        // Cancel's -1, or a null from closing the window, gives null.
        return await dialog.ShowDialog<int?>(owner) == 0 ? box.Text ?? string.Empty : null;
    }

    /// <summary>Shows a message.</summary>
    public static Task ShowAsync(Window owner, string title, string message)
        => new PromptDialog(title, message, null, ["OK"], cancellable: false).ShowDialog<int?>(owner);

    /// <summary>The index of the chosen button, or -1 when cancelled.</summary>
    public static async Task<int> ChooseAsync(Window owner, string title, string message, params string[] choices)
        => await new PromptDialog(title, message, null, choices).ShowDialog<int?>(owner) ?? -1;
}
