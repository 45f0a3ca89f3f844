/*
 * Supplies the App's colours, control styles and small element builders, all in code. Shared state
 * is a fixed table of frozen brushes plus a style dictionary that is built on first request and
 * then reused. LoadTheme copies both into the application's resources under the same keys, while
 * Brush and Style hand the same objects straight to code. Every control style except the switch
 * and the bare text box comes from Base with the Chrome template, so buttons and choice controls
 * differ only in setters and triggers. The layout, text, button and card helpers return ready
 * elements for pages to compose.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Dorlerio.Feedback;

namespace Dorlerio.App
{
    // The App's look, built in code: brushes, control styles and the small builders the pages share.
    internal static class Ui
    {
        /// <summary>
        /// These refer to the same instances as Kit's, so both share one font and one set of grade
        /// colours.
        /// </summary>
        public static readonly FontFamily Font = Kit.Font;

        // Indexed by card position 0..4: red, yellow, green, yellow, red.
        public static readonly Color[] GradeColors = Kit.GradeColors;
        /// <summary>
        /// Parallel to GradeColors: true marks the yellow positions 1 and 3, where dark text is
        /// drawn on the colour.
        /// </summary>
        public static readonly bool[] GradeDarkText = { false, true, false, true, false };
        /// <summary>
        /// Also parallel and symmetric around index 2, matching the colour order.
        /// </summary>
        public static readonly string[] GradeNames = { "BB", "OB", "SOB", "OB", "BB" };

        /// <summary>
        /// Every element uses these shared instances. Frozen brushes cannot be changed and can be
        /// read from any thread. Brush(key) throws KeyNotFoundException for a key missing from this
        /// table.
        /// </summary>
        static readonly Dictionary<string, Brush> brushes = new Dictionary<string, Brush>
        {
            { "Ink", Frozen(0x1B, 0x22, 0x30) }, { "Muted", Frozen(0x4A, 0x52, 0x60) },
            { "Ground", Frozen(0xF4, 0xF6, 0xF9) }, { "Surface", Frozen(0xFF, 0xFF, 0xFF) },
            { "Stage", Frozen(0xEE, 0xF1, 0xF5) }, { "Line", Frozen(0xE1, 0xE5, 0xEB) },
            { "Field", Frozen(0xC9, 0xCF, 0xD8) }, { "Accent", Frozen(0x3B, 0x82, 0xF6) },
            { "AccentSoft", Frozen(0xE6, 0xEF, 0xFE) }, { "AccentDark", Frozen(0x1F, 0x5F, 0xC9) },
            { "Good", Frozen(47, 181, 107) }, { "GoodSoft", Frozen(0xE2, 0xF5, 0xEA) },
            { "Warn", Frozen(245, 183, 46) }, { "WarnSoft", Frozen(0xFD, 0xF3, 0xD6) },
            { "WarnInk", Frozen(0x8A, 0x5A, 0x00) }, { "Danger", Frozen(214, 58, 47) },
        };
        /// <summary>
        /// Null until Styles first runs; then it holds the built styles for the rest of the
        /// process.
        /// </summary>
        static Dictionary<string, Style> styles;

        static Brush Frozen(byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }

        /// <summary>
        /// Assigning through the indexer replaces any existing resource with the same key. Calling
        /// Styles here builds the style cache if it is not built yet.
        /// </summary>
        public static void LoadTheme(Application app)
        {
            foreach (var b in brushes) app.Resources[b.Key] = b.Value;
            foreach (var s in Styles()) app.Resources[s.Key] = s.Value;
        }

        public static Brush Brush(string key) { return brushes[key]; }
        /// <summary>
        /// Builds the styles on first use. An unknown key throws KeyNotFoundException.
        /// </summary>
        public static Style Style(string key) { return Styles()[key]; }

        // ---- layout ----
        public static GridLength Star(double weight = 1) { return new GridLength(weight, GridUnitType.Star); }
        /// <summary>
        /// A fixed width in device-independent pixels, used for gutters such as Px(16).
        /// </summary>
        public static GridLength Px(double pixels) { return new GridLength(pixels); }

        /// <summary>
        /// Adds one column per width and no rows; callers add RowDefinitions themselves, as
        /// TraineesPage does.
        /// </summary>
        public static Grid Columns(params GridLength[] widths)
        {
            var grid = new Grid();
            foreach (var w in widths) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
            return grid;
        }

        /// <summary>
        /// Sets the Grid attached properties and returns the same element, so it can be passed
        /// inline to Children.Add. Row defaults to 0.
        /// </summary>
        public static UIElement At(UIElement element, int column, int row = 0)
        {
            Grid.SetColumn(element, column);
            Grid.SetRow(element, row);
            return element;
        }

        /// <summary>
        /// A vertical stack with no spacing.
        /// </summary>
        public static StackPanel Stack(params UIElement[] children) { return Stack(Orientation.Vertical, 0, children); }
        /// <summary>
        /// A horizontal stack; for example Row(10, save, cancel) puts a 10-pixel gap before cancel.
        /// </summary>
        public static StackPanel Row(double spacing, params UIElement[] children) { return Stack(Orientation.Horizontal, spacing, children); }

        // The spacing is added to each later child's leading margin; the children stay the panel's only children.
        public static StackPanel Stack(Orientation orientation, double spacing, params UIElement[] children)
        {
            var panel = new StackPanel { Orientation = orientation };
            foreach (var child in children)
            {
                // The first child and non-FrameworkElement children get no extra space. The
                // spacing is added to the child's existing margin. Example: a vertical stack with
                // spacing 14 and a child whose Top margin is 6 ends with Top 20.
                if (panel.Children.Count > 0 && spacing != 0 && child is FrameworkElement e)
                {
                    var m = e.Margin;
                    e.Margin = orientation == Orientation.Vertical ? new Thickness(m.Left, m.Top + spacing, m.Right, m.Bottom)
                                                                   : new Thickness(m.Left + spacing, m.Top, m.Right, m.Bottom);
                }
                panel.Children.Add(child);
            }
            return panel;
        }

        // ---- text ----
        public static TextBlock Text(string text, double size) { return Text(text, size, FontWeights.Normal, "Ink"); }

        /// <summary>
        /// Wraps text by default; Number turns wrapping off.
        /// </summary>
        public static TextBlock Text(string text, double size, FontWeight weight, string brushKey)
        {
            return new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = Brush(brushKey),
                                   FontFamily = Font, TextWrapping = TextWrapping.Wrap };
        }

        public static TextBlock Muted(string text, double size) { return Text(text, size, FontWeights.Normal, "Muted"); }

        public static TextBlock Caption(string text)
        {
            var caption = Text(text, 14, FontWeights.SemiBold, "Muted");
            caption.Margin = new Thickness(0, 0, 0, 10);
            return caption;
        }

        public static TextBlock Number(string text, double size)
        {
            var number = Text(text, size, FontWeights.Bold, "Ink");
            // Keeps a number on one line instead of breaking between its digits.
            number.TextWrapping = TextWrapping.NoWrap;
            return number;
        }

        // Content of a Primary button: a play mark and the label, in the button's own colour.
        public static TextBlock PlayLabel(string text, double size)
        {
            // No Foreground is set, so the text inherits it from the button it sits in.
            return new TextBlock { Text = "\u25B6  " + text, FontSize = size, FontWeight = FontWeights.SemiBold, FontFamily = Font,
                                   VerticalAlignment = VerticalAlignment.Center };
        }

        // ---- controls ----
        public static Button Primary(string text) { return new Button { Content = text, Style = Style("Primary"), Height = 44 }; }
        /// <summary>
        /// Both button kinds are 44 pixels tall; pages may change Height afterward.
        /// </summary>
        public static Button Secondary(string text) { return new Button { Content = text, Style = Style("Secondary"), Height = 44 }; }

        /// <summary>
        /// A radius of 999 exceeds half of any pill's height, so both ends are fully round.
        /// </summary>
        public static Border Pill(string text, string backgroundKey, string foregroundKey)
        {
            return new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(12, 4, 12, 4), Background = Brush(backgroundKey),
                                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                                Child = Text(text, 13, FontWeights.SemiBold, foregroundKey) };
        }

        /// <summary>
        /// The padding is the same on left and right, and the same on top and bottom.
        /// </summary>
        public static Border Card(UIElement content, double horizontal, double vertical)
        {
            return new Border { Child = content, Background = Brush("Surface"), BorderBrush = Brush("Line"), BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(18), Padding = new Thickness(horizontal, vertical, horizontal, vertical) };
        }

        /// <summary>
        /// A raised panel: Direction 270 casts the shadow straight down, 12 pixels deep.
        /// </summary>
        public static Border Sheet(UIElement content)
        {
            return new Border { Child = content, Background = Brush("Surface"), CornerRadius = new CornerRadius(24), Padding = new Thickness(32, 28, 32, 28),
                                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 48, ShadowDepth = 12, Opacity = 0.22, Direction = 270 } };
        }

        // The window icon: a white beat mark on an accent tile.
        public static ImageSource AppIcon()
        {
            // A 32×32 drawing: a rounded accent square, a filled white dot and a white ring around
            // it. It is frozen so the image cannot change afterward.
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(Brush("Accent"), null, new RectangleGeometry(new Rect(0, 0, 32, 32), 7, 7)));
            group.Children.Add(new GeometryDrawing(Brushes.White, null, new EllipseGeometry(new Point(16, 16), 6, 6)));
            group.Children.Add(new GeometryDrawing(null, new Pen(Brushes.White, 2), new EllipseGeometry(new Point(16, 16), 11, 11)));
            var icon = new DrawingImage(group);
            icon.Freeze();
            return icon;
        }

        // ---- styles ----
        static Dictionary<string, Style> Styles()
        {
            // Built only once; later calls return the cached dictionary.
            if (styles != null) return styles;
            // The brushes table is a static initializer, so it exists before any of these Brush
            // lookups run.
            styles = new Dictionary<string, Style>
            {
                { "Primary", ButtonStyle("Accent", "AccentDark", Brushes.White, null) },
                { "Secondary", ButtonStyle("Ground", "Line", Brush("Ink"), Brush("Line")) },
                { "Round", Round() },
                { "Switch", Switch() },
                { "Segment", Choice(typeof(RadioButton), 9, "Surface", null, new Thickness(14, 7, 14, 7), 14, HorizontalAlignment.Center) },
                { "Chip", Choice(typeof(ToggleButton), 999, "AccentSoft", "Line", new Thickness(12, 6, 12, 6), 14, HorizontalAlignment.Center) },
                { "Nav", Choice(typeof(RadioButton), 10, "AccentSoft", null, new Thickness(12, 10, 12, 10), 15, HorizontalAlignment.Left) },
                { "BareText", BareText() },
            };
            return styles;
        }

        // A rounded Border that takes the control's Background, BorderBrush, Padding and content alignment.
        static FrameworkElementFactory Chrome(double radius)
        {
            // The template bindings make setters and triggers on Background, BorderBrush,
            // BorderThickness and Padding reach the visual border. The content is always centred
            // vertically.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            return border;
        }

        /// <summary>
        /// The shared style base. It swaps in the Chrome template, so the control's default hover
        /// and focus visuals are gone and only the triggers added here and by callers change
        /// appearance. With a null border the thickness is 0 and no BorderBrush setter is added. A
        /// disabled control drops to 45% opacity.
        /// </summary>
        static Style Base(System.Type type, double radius, Brush background, Brush foreground, Brush border, Thickness padding,
                          HorizontalAlignment content, double fontSize)
        {
            var style = new Style(type);
            style.Setters.Add(new Setter(Control.BackgroundProperty, background));
            style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            if (border != null) style.Setters.Add(new Setter(Control.BorderBrushProperty, border));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(border != null ? 1 : 0)));
            style.Setters.Add(new Setter(Control.PaddingProperty, padding));
            style.Setters.Add(new Setter(Control.FontFamilyProperty, Font));
            style.Setters.Add(new Setter(Control.FontSizeProperty, fontSize));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, content));
            style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(type) { VisualTree = Chrome(radius) }));
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            style.Triggers.Add(disabled);
            return style;
        }

        static Style ButtonStyle(string background, string hover, Brush foreground, Brush border)
        {
            // Zero vertical padding: the 44-pixel height set by Primary and Secondary sizes the
            // button, and the label is centred by the template.
            var style = Base(typeof(Button), 12, Brush(background), foreground, border, new Thickness(22, 0, 22, 0), HorizontalAlignment.Center, 15);
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            // Hover swaps the background to the second brush, such as Accent to AccentDark for
            // Primary.
            var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(Control.BackgroundProperty, Brush(hover)));
            style.Triggers.Add(over);
            return style;
        }

        static Style Round()
        {
            // Radius 999 with no padding turns a square button into a circle. On hover it fades to
            // 85% opacity instead of changing colour.
            var style = Base(typeof(Button), 999, Brush("Surface"), Brush("Ink"), null, new Thickness(0), HorizontalAlignment.Center, 15);
            var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            style.Triggers.Add(over);
            return style;
        }

        // RadioButton or ToggleButton drawn as a rounded face that fills when checked.
        static Style Choice(System.Type type, double radius, string checkedKey, string borderKey, Thickness padding, double fontSize, HorizontalAlignment alignment)
        {
            // With a borderKey the face is a white Surface with that border; without one it is
            // transparent and borderless. The IsChecked trigger also fits RadioButton, which
            // derives from ToggleButton.
            var style = Base(type, radius, borderKey != null ? Brush("Surface") : Brushes.Transparent, Brush("Muted"),
                             borderKey != null ? Brush(borderKey) : null, padding, alignment, fontSize);
            var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            on.Setters.Add(new Setter(Control.BackgroundProperty, Brush(checkedKey)));
            // Example: Segment checks to a Surface background with Ink text; Chip checks to
            // AccentSoft with AccentDark text and an Accent border.
            on.Setters.Add(new Setter(Control.ForegroundProperty, Brush(checkedKey == "Surface" ? "Ink" : "AccentDark")));
            on.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            if (borderKey != null) on.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("Accent")));
            style.Triggers.Add(on);
            return style;
        }

        // A sliding switch: the track turns Accent and the knob moves right when checked.
        static Style Switch()
        {
            // A fixed 44×24 area. The transparent background makes the whole area clickable, not
            // only the track and knob.
            var root = new FrameworkElementFactory(typeof(Grid));
            root.SetValue(FrameworkElement.WidthProperty, 44.0);
            root.SetValue(FrameworkElement.HeightProperty, 24.0);
            root.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            var track = new FrameworkElementFactory(typeof(Border), "track");
            track.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            track.SetValue(Border.BackgroundProperty, Brush("Field"));
            var knob = new FrameworkElementFactory(typeof(Ellipse), "knob");
            knob.SetValue(FrameworkElement.WidthProperty, 18.0);
            knob.SetValue(FrameworkElement.HeightProperty, 18.0);
            // An 18-pixel knob with a 3-pixel margin fills the 24-pixel height exactly.
            knob.SetValue(FrameworkElement.MarginProperty, new Thickness(3));
            knob.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            knob.SetValue(Shape.FillProperty, Brushes.White);
            root.AppendChild(track);
            root.AppendChild(knob);
            // The template has no ContentPresenter, so any CheckBox content is not drawn.
            var template = new ControlTemplate(typeof(CheckBox)) { VisualTree = root };
            var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            // The setters reach the named parts "track" and "knob" inside the template.
            on.Setters.Add(new Setter(Border.BackgroundProperty, Brush("Accent"), "track"));
            on.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "knob"));
            template.Triggers.Add(on);
            var style = new Style(typeof(CheckBox));
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
            return style;
        }

        static Style BareText()
        {
            // Keeps TextBox's default template and only clears its border, background and padding,
            // so the text blends into whatever it sits on.
            var style = new Style(typeof(TextBox));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Brush("Ink")));
            style.Setters.Add(new Setter(Control.FontFamilyProperty, Font));
            return style;
        }
    }
}
