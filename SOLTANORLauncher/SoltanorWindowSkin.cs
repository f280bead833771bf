/*
 * Builds the shared dark look for the launcher's borderless WPF windows: palette brushes, a
 * shadowed outer frame, styled text, flat rounded buttons and a draggable title strip with a close
 * button. DialogFrame chains these into a ready dialog shell. It sets the window's chrome,
 * installs scroll bar styles, puts HeaderBar in row 0 and returns the root grid, so the caller
 * fills row 1 and an optional footer row. SoltanorArticleWindow builds the same layout directly
 * for announcements, splitting its body text into paragraphs inside a scrolling reader panel.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace QuareVo {
    /// <summary>
    /// The palette brushes are created once and shared by every caller, so they should be treated
    /// as read-only; changing one would recolor every window that uses it.
    /// </summary>
    internal static class SoltanorWindowSkin {
        public static readonly Brush Background = Color("#0B142A");
        public static readonly Brush Header = Color("#19284B");
        public static readonly Brush Surface = Color("#152441");
        public static readonly Brush Stroke = Color("#385582");
        public static readonly Brush Subtle = Color("#A9BEDC");
        public static readonly Brush Accent = Color("#87DFFF");

        /// <summary>
        /// Parses "#RRGGBB" text with a new BrushConverter on each call; text the converter cannot
        /// parse makes it throw, so a bad literal in the fields above would fail the first use of
        /// the class.
        /// </summary>
        public static Brush Color(string hex) {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Outer frame for a borderless window: the rounded corners and drop shadow only show
        /// outside the content when the window itself is transparent, which is why DialogFrame and
        /// the article window set AllowsTransparency and a transparent Background.
        /// </summary>
        public static Border Shell(double radius) {
            return new Border {
                Background = Background,
                CornerRadius = new CornerRadius(radius),
                BorderThickness = new Thickness(1),
                BorderBrush = Stroke,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 5, Opacity = 0.47 }
            };
        }
        /// <summary>
        /// The text wraps and is vertically centered, so the same helper serves short labels and
        /// long paragraphs; callers set margins or line height afterwards.
        /// </summary>
        public static TextBlock Text(string value, double size, Brush color, bool bold) {
            return new TextBlock {
                Text = value, FontFamily = new FontFamily("Microsoft YaHei UI"), FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Foreground = color,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
            };
        }
        /// <summary>
        /// primary picks the brighter fill. The default button chrome is replaced below, so only
        /// Background and Padding (through template bindings) and inherited text properties reach
        /// the screen; BorderThickness has no template border to act on.
        /// </summary>
        public static Button MakeButton(string value, bool primary) {
            Button b = new Button {
                Content = value, Foreground = Brushes.White, FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = 13, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0),
                Background = primary ? Color("#615DDA") : Color("#293E68"), Padding = new Thickness(15, 9, 15, 9),
                Cursor = System.Windows.Input.Cursors.Hand, MinHeight = 39
            };

            // Template: a rounded Border whose fill follows the button's Background, holding a
            // centered ContentPresenter whose margin follows Padding, so setting Background or
            // Padding on a returned button still changes how it looks.
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Button.PaddingProperty));
            border.AppendChild(content);
            template.VisualTree = border;
            Trigger hover = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Button.BackgroundProperty, primary ? Color("#7673EA") : Color("#3B5889")));
            template.Triggers.Add(hover);
            b.Template = template;
            return b;
        }
        /// <summary>
        /// The eyebrow and title sit on the left and a close button on the right. The top corners
        /// use radius 19 to fit inside a Shell(19) frame, and pressing the left mouse button
        /// anywhere else on the strip drags owner.
        /// </summary>
        public static Border HeaderBar(Window owner, string eyebrow, string title) {
            Border header = new Border {
                Background = Header, CornerRadius = new CornerRadius(19, 19, 0, 0),
                Padding = new Thickness(29, 16, 24, 15)
            };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Child = grid;

            StackPanel intro = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            intro.Children.Add(Text(eyebrow, 11, Accent, true));
            TextBlock titleText = Text(title, 23, Brushes.White, true);
            titleText.Margin = new Thickness(0, 5, 0, 0);
            intro.Children.Add(titleText);
            grid.Children.Add(intro);

            // The close button closes owner and sits in the Auto column, so the star column gives
            // the title block all the remaining width.
            Button close = MakeButton("×", false);
            close.FontSize = 20;
            close.Width = 43;
            close.Height = 37;
            close.Click += delegate { owner.Close(); };
            Grid.SetColumn(close, 1);
            grid.Children.Add(close);
            // Walks up the visual tree from the element actually clicked; if the close button, or
            // anything inside it such as its ContentPresenter, is an ancestor, the handler returns
            // so the press reaches the button instead of starting a drag.
            header.MouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e) {
                DependencyObject current = e.OriginalSource as DependencyObject;
                while (current != null) {
                    if (object.ReferenceEquals(current, close)) return;
                    current = VisualTreeHelper.GetParent(current);
                }
                // DragMove throws InvalidOperationException when the left button is no longer
                // pressed; the empty catch discards that, so such a press simply does nothing.
                try { owner.DragMove(); } catch { }
            };
            return header;
        }
        // 注册协议、白名单考试和规则窗口共用的无边框对话框外框：第一行是标题栏，第二行为内容，footer 大于 0 时另加底栏。
        public static Grid DialogFrame(Window window, string title, double width, double height, string eyebrow, string heading, double footer) {
            // These settings match what Shell expects: no system chrome, a transparent background
            // so the rounded corners and shadow show, and a fixed size.
            window.Title = title;
            window.Width = width;
            window.Height = height;
            window.ResizeMode = ResizeMode.NoResize;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.WindowStyle = WindowStyle.None;
            window.AllowsTransparency = true;
            window.Background = Brushes.Transparent;
            window.ShowInTaskbar = false;
            window.FontFamily = new FontFamily("Microsoft YaHei UI");
            // Scroll bar styles go into this window's own resource dictionary, so scroll viewers
            // the caller adds later can pick them up.
            SoltanorScrollBarTheme.Install(window.Resources);
            Border shell = Shell(19);
            window.Content = shell;
            Grid root = new Grid();
            // Row 0 is the 104-pixel header and row 1 takes the rest. A footer row exists only
            // when footer > 0: footer 70 gives three rows, so a caller's footer goes in row 2,
            // while footer 0 leaves two rows.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(104) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            if (footer > 0) root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(footer) });
            shell.Child = root;
            // HeaderBar is given no row, so it lands in row 0 by default.
            root.Children.Add(HeaderBar(window, eyebrow, heading));
            // Escape closes the window from any focused child, because KeyDown bubbles up to the
            // window.
            window.KeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs e) {
                if (e.Key == System.Windows.Input.Key.Escape) window.Close();
            };
            // Callers place their content with Grid.SetRow(element, 1) and, when a footer row was
            // added, their footer in row 2.
            return root;
        }
    }

    /// <summary>
    /// Announcement reader with a heading taken from title, a publisher badge, the body split into
    /// paragraphs, and a footer with a close button. Owner is set to parent so that CenterOwner
    /// places the reader over that window.
    /// </summary>
    internal sealed class SoltanorArticleWindow : Window {
        public SoltanorArticleWindow(Window parent, string title, string body) {
            Owner = parent;
            // The window Title stays fixed; the title argument only fills the heading inside the
            // reader.
            Title = "会玩城 · 城市公告";
            Width = 1080;
            Height = 720;
            MinWidth = 800;
            MinHeight = 540;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Microsoft YaHei UI");

            Border shell = SoltanorWindowSkin.Shell(19);
            Content = shell;
            Grid grid = new Grid();
            // This uses the same header and content rows as DialogFrame, built here directly, plus
            // a fixed 66-pixel footer row.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(104) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(66) });
            shell.Child = grid;
            Border header = SoltanorWindowSkin.HeaderBar(this, "SOLRORA CITY  /  OFFICIAL NEWS", "会玩城 · 城市公告");
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            Border reader = new Border {
                Margin = new Thickness(24, 18, 24, 11), BorderThickness = new Thickness(1),
                BorderBrush = SoltanorWindowSkin.Stroke, Background = SoltanorWindowSkin.Surface,
                CornerRadius = new CornerRadius(14)
            };
            Grid.SetRow(reader, 1);
            grid.Children.Add(reader);
            ScrollViewer scroller = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(40, 32, 40, 34)
            };
            reader.Child = scroller;
            // MaxWidth keeps lines readable on wide windows. The StackPanel grows downward and the
            // ScrollViewer scrolls it, with horizontal scrolling disabled so the text wraps
            // instead.
            StackPanel content = new StackPanel { MaxWidth = 860 };
            scroller.Content = content;
            // A null, empty or whitespace title falls back to a default heading.
            TextBlock heading = SoltanorWindowSkin.Text(string.IsNullOrWhiteSpace(title) ? "城市公告" : title, 29,
                Brushes.White, true);
            heading.Margin = new Thickness(0, 0, 0, 19);
            content.Children.Add(heading);
            Border meta = new Border {
                Background = SoltanorWindowSkin.Color("#203453"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(15, 11, 15, 11), Margin = new Thickness(0, 0, 0, 29)
            };
            meta.Child = SoltanorWindowSkin.Text("发布单位  ·  会玩城官方运营", 12, SoltanorWindowSkin.Accent, true);
            content.Children.Add(meta);

            // A null body becomes the placeholder text as one paragraph. CRLF becomes LF, then the
            // text splits on blank lines: "A\r\n\r\nB" yields "A" and "B"; "A\n\n\n\nB" splits
            // into "A", "" and "B", and the empty entry is dropped; "A\n\n\nB" gives "A" and
            // "\nB", which Trim turns into "B".
            string[] paragraphs = (body ?? "暂无公告").Replace("\r\n", "\n")
                .Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string paragraph in paragraphs) {
                // Single line breaks stay inside a paragraph, so one TextBlock shows them as
                // wrapped lines.
                TextBlock text = SoltanorWindowSkin.Text(paragraph.Trim(), 14, SoltanorWindowSkin.Color("#DFE9FA"), false);
                text.LineHeight = 28;
                text.Margin = new Thickness(0, 0, 0, 19);
                content.Children.Add(text);
            }
            // This is reached when body is empty or holds only blank-line separators, so the
            // reader never shows an empty page.
            if (paragraphs.Length == 0)
                content.Children.Add(SoltanorWindowSkin.Text("暂无公告", 14, SoltanorWindowSkin.Subtle, false));

            Border footer = new Border { BorderBrush = SoltanorWindowSkin.Color("#283C61"), BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);
            // Dock order matters: the close button is docked right before the source text is
            // added, so the last child fills the width to its left.
            DockPanel footerPanel = new DockPanel { Margin = new Thickness(26, 12, 28, 12) };
            footer.Child = footerPanel;
            TextBlock source = SoltanorWindowSkin.Text("会玩城官方公告  ·  内容由服务器后台同步", 11, SoltanorWindowSkin.Subtle, false);
            source.VerticalAlignment = VerticalAlignment.Center;
            Button closeButton = SoltanorWindowSkin.MakeButton("关闭公告", true);
            closeButton.Width = 124;
            closeButton.Click += delegate { Close(); };
            DockPanel.SetDock(closeButton, Dock.Right);
            footerPanel.Children.Add(closeButton);
            footerPanel.Children.Add(source);
            // Escape closes the reader, the same as the close button.
            KeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs e) {
                if (e.Key == System.Windows.Input.Key.Escape) Close();
            };
        }
    }
}
