/*
 * Supplies the panel's shared visual resources: frozen solid brushes, two embedded font families,
 * and factory methods that build labels and two kinds of buttons. Each button gets a control
 * template made in code, a Border named face around a ContentPresenter, with a hover trigger that
 * restyles that Border. Each factory wires Click to a plain Action, so callers never see event
 * arguments.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SirenDesktop
{
    /// <summary>
    /// The panel's skin: one palette, two font families and the button builders. Brushes
    /// are frozen and shared.
    /// </summary>
    public static class Look
    {
        /// <summary>
        /// All brushes come from Solid, so they are frozen: they cannot be changed, can be read
        /// from any thread, and can be shared by many elements.
        /// </summary>
        public static readonly Brush Spruce = Solid(0x12, 0x13, 0x18);
        public static readonly Brush Deep = Solid(0x0B, 0x0C, 0x11);
        public static readonly Brush Moss = Solid(0x1D, 0x1E, 0x23);
        public static readonly Brush MossLight = Solid(0x2A, 0x2B, 0x31);
        public static readonly Brush Paper = Solid(0xF5, 0xF5, 0xF7);
        public static readonly Brush Mist = Solid(0x8E, 0x8E, 0x96);
        public static readonly Brush Coral = Solid(0xED, 0x5A, 0x5C);
        public static readonly Brush CoralDeep = Solid(0xC9, 0x44, 0x4A);
        public static readonly Brush Amber = Solid(0xF5, 0xA7, 0x3B);
        public static readonly Brush Leaf = Solid(0x53, 0xC2, 0x9D);
        public static readonly Brush Ink = Solid(0x11, 0x12, 0x17);
        public static readonly Brush Sky = Solid(0x2C, 0x7C, 0xF4);
        public static readonly Brush Violet = Solid(0x7E, 0x61, 0xF6);

        /// <summary>
        /// The base is the application's pack URI, and the text after # is the family name looked
        /// up in the font files under the Fonts folder; Heavy asks for the Black family from the
        /// same folder.
        /// </summary>
        public static readonly FontFamily Body = new FontFamily(new Uri("pack://application:,,,/"), @"./Fonts/#Vazirmatn");
        public static readonly FontFamily Heavy = new FontFamily(new Uri("pack://application:,,,/"), @"./Fonts/#Vazirmatn Black");

        private static Brush Solid(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Text is centered and wraps, and bold and heavy are independent, so both can be true at
        /// once.
        /// </summary>
        public static TextBlock Label(string text, double size, Brush color, bool bold = false, bool heavy = false)
        {
            return new TextBlock
            {
                Text = text, FontSize = size, Foreground = color,
                FontFamily = heavy ? Heavy : Body,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = TextAlignment.Center,
            };
        }

        /// <summary>The panel's primary tap: a rounded tile at least 68 high that lightens
        /// on hover, the whole surface one press target. Name feeds UI Automation.</summary>
        public static Button Tile(UIElement content, Action click, string name)
        {
            var template = new ControlTemplate(typeof(Button));
            // The name face lets the hover Setter target this Border through its TargetName.
            var face = new FrameworkElementFactory(typeof(Border), "face");
            face.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            face.SetValue(Border.BackgroundProperty, Moss);
            face.SetValue(Border.PaddingProperty, new Thickness(12, 10, 12, 10));
            // A ContentPresenter inside a Button template shows the Button's Content without
            // explicit bindings.
            face.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            template.VisualTree = face;
            // This template replaces the default chrome, so hover is the only state it styles;
            // there is no pressed or disabled look.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, MossLight, "face"));
            template.Triggers.Add(hover);

            var button = new Button
            {
                Template = template,
                Content = content,
                Cursor = System.Windows.Input.Cursors.Hand,
                MinHeight = 68,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 8),
            };
            AutomationProperties.SetName(button, name);
            // The action is not null-checked here; a null action fails only when the button is
            // clicked.
            button.Click += (_, __) => click();
            return button;
        }

        /// <summary>Filled pill for actions and destructive gates, 48 high by default.</summary>
        public static Button Pill(string text, Brush ground, Brush color, Action click, double height = 48)
        {
            var template = new ControlTemplate(typeof(Button));
            var face = new FrameworkElementFactory(typeof(Border), "face");
            // Half the height gives fully round ends: the default 48 gives a radius of 24.
            face.SetValue(Border.CornerRadiusProperty, new CornerRadius(height / 2));
            face.SetValue(Border.BackgroundProperty, ground);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            face.AppendChild(content);
            template.VisualTree = face;
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // Hover dims the face to 86% opacity rather than swapping colour, so it works with
            // whatever ground brush is passed.
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.86, "face"));
            template.Triggers.Add(hover);

            // Focusable is false, so clicking a pill does not move keyboard focus, unlike Tile.
            var pill = new Button { Template = template, Height = height, Cursor = System.Windows.Input.Cursors.Hand, Focusable = false };
            // The text gets 14 units of margin on each side and ends in an ellipsis when the pill
            // is too narrow.
            pill.Content = new TextBlock
            {
                Text = text, FontFamily = Body, FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = color, Margin = new Thickness(14, 0, 14, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                // The label's direction follows the display language, not its first letter.
                FlowDirection = Say.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            };
            pill.Click += (_, __) => click();
            return pill;
        }
    }
}
