/*
 * Builds, in code, the buttons that item templates show for a text-style swatch and for a recent
 * file. Each button binds its tooltip and content to properties of its own item. Its command comes
 * instead from the data context of the nearest ItemsControl ancestor, through a shared helper
 * binding.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace IxtaRo.App.Views;

public partial class MainWindow : Window
{
    private class ButtonViewFactory
    {
        public static object BuildSwatchButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("swatch");
            button.Bind(ToolTip.TipProperty, new Binding("Tip"));
            button.Bind(Button.CommandProperty, AncestorViewModelBinding("ApplyTextStyleCommand"));
            // A binding with no path passes the whole item, not one of its properties, so the
            // style command receives the swatch object itself.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var swatch = new Border();
            button.Content = swatch;
            // The border fills with the item's Brush, so the swatch's color comes from data alone.
            swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
            swatch.CornerRadius = new CornerRadius(3, 3, 3, 3);
            return button;
        }

        public static object BuildToolButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("tool");
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Margin = new Thickness(0, 2, 0, 2);
            button.Bind(ToolTip.TipProperty, new Binding("Path"));
            button.Bind(Button.CommandProperty, AncestorViewModelBinding("OpenRecentCommand"));
            // The same Path feeds both tooltip and parameter, so hovering shows exactly what the
            // command will open.
            button.Bind(Button.CommandParameterProperty, new Binding("Path"));

            var label = new TextBlock();
            button.Content = label;
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The button stretches to the panel's width, so long names are cut with an ellipsis
            // instead of widening the layout.
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            return button;
        }

        /// <summary>
        /// Items carry no commands, so this walks up to the enclosing ItemsControl and reads the
        /// named command from its DataContext.
        /// </summary>
        private static Binding AncestorViewModelBinding(string commandName)
            => new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
    }
}
