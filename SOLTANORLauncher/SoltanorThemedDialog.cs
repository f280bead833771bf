using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace QuareVo {
    internal static class SoltanorThemedDialog {
        // Modal message box in the launcher skin. Called before any Application exists,
        // so the owner is optional.
        public static void Show(Window owner, string message, string title) {
            // Title falls back when blank. Only an ownerless dialog shows in the taskbar, so one
            // raised before any main window can still be found; CenterOwner is used only when
            // there is an owner.
            Window dialog = new Window {
                Title = string.IsNullOrWhiteSpace(title) ? "solremex" : title,
                Width = 460,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                ShowInTaskbar = owner == null,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
            };
            // The owner keeps the dialog above the owner window and closes it together with the
            // owner.
            if (owner != null) dialog.Owner = owner;

            Border shell = SoltanorWindowSkin.Shell(19);
            dialog.Content = shell;
            StackPanel root = new StackPanel();
            shell.Child = root;
            // The dialog itself is passed, so the header's × button and drag act on this dialog,
            // not on the owner.
            root.Children.Add(SoltanorWindowSkin.HeaderBar(dialog, "SOLRORA CITY", dialog.Title));
            TextBlock text = SoltanorWindowSkin.Text(message ?? "", 14, SoltanorWindowSkin.Color("#DFE9FA"), false);
            text.LineHeight = 24;
            text.Margin = new Thickness(29, 22, 29, 18);
            root.Children.Add(text);
            Button ok = SoltanorWindowSkin.MakeButton("确定", true);
            ok.Width = 110;
            // IsDefault lets Enter trigger OK. No button is IsCancel, so Escape is handled by the
            // KeyDown handler below.
            ok.IsDefault = true;
            ok.HorizontalAlignment = HorizontalAlignment.Right;
            ok.Margin = new Thickness(0, 0, 24, 20);
            ok.Click += delegate { dialog.Close(); };
            root.Children.Add(ok);
            dialog.KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.Key == Key.Escape) dialog.Close();
            };
            // Blocks until closed. No result is read, so every way of closing means the same
            // thing.
            dialog.ShowDialog();
        }
    }

    internal static class SoltanorScrollBarTheme {
        // Implicit dark ScrollBar style: thin dark track, lighter rounded thumb.
        public static void Install(ResourceDictionary resources) {
            // The border binds Background, so the hover trigger's Background setter is what
            // recolours the thumb.
            ControlTemplate thumbTemplate = new ControlTemplate(typeof(Thumb));
            FrameworkElementFactory thumbBorder = new FrameworkElementFactory(typeof(Border));
            thumbBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            thumbBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            thumbBorder.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
            thumbTemplate.VisualTree = thumbBorder;
            Trigger thumbHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            thumbHover.Setters.Add(new Setter(Control.BackgroundProperty, SoltanorWindowSkin.Color("#6F8DC4")));
            thumbTemplate.Triggers.Add(thumbHover);
            Style thumbStyle = new Style(typeof(Thumb));
            thumbStyle.Setters.Add(new Setter(Control.BackgroundProperty, SoltanorWindowSkin.Color("#4A6496")));
            thumbStyle.Setters.Add(new Setter(Control.TemplateProperty, thumbTemplate));
            // Sealed once, so every track built from the template shares one immutable style.
            thumbStyle.Seal();

            ControlTemplate template = new ControlTemplate(typeof(ScrollBar));
            // Must be named PART_Track so ScrollBar wires thumb dragging and value mapping to it.
            // No repeat buttons are supplied.
            FrameworkElementFactory track = new FrameworkElementFactory(typeof(DarkTrack), "PART_Track");
            track.SetValue(DarkTrack.ThumbStyleProperty, thumbStyle);
            // A vertical track needs a reversed direction so the minimum sits at the top. The
            // trigger below restores false for horizontal bars.
            track.SetValue(Track.IsDirectionReversedProperty, true);
            FrameworkElementFactory trackBorder = new FrameworkElementFactory(typeof(Border));
            trackBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            trackBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            trackBorder.AppendChild(track);
            template.VisualTree = trackBorder;
            Trigger horizontalTrack = new Trigger { Property = ScrollBar.OrientationProperty, Value = Orientation.Horizontal };
            horizontalTrack.Setters.Add(new Setter(Track.IsDirectionReversedProperty, false, "PART_Track"));
            template.Triggers.Add(horizontalTrack);

            // Style setters outrank the theme style, so undo its sizes for both orientations.
            Style style = new Style(typeof(ScrollBar));
            style.Setters.Add(new Setter(Control.BackgroundProperty, SoltanorWindowSkin.Color("#111C33")));
            style.Setters.Add(new Setter(FrameworkElement.WidthProperty, 8.0));
            style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 0.0));
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            Trigger horizontal = new Trigger { Property = ScrollBar.OrientationProperty, Value = Orientation.Horizontal };
            // NaN restores automatic width. Without it a horizontal bar would keep the 8-pixel
            // vertical width.
            horizontal.Setters.Add(new Setter(FrameworkElement.WidthProperty, double.NaN));
            horizontal.Setters.Add(new Setter(FrameworkElement.HeightProperty, 8.0));
            horizontal.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
            style.Triggers.Add(horizontal);
            // Keying by type makes this the implicit style for every ScrollBar that resolves
            // resources through this dictionary.
            resources[typeof(ScrollBar)] = style;
        }

        // Track.Thumb is a plain CLR property that a FrameworkElementFactory cannot set,
        // so the track makes its own themed thumb.
        private sealed class DarkTrack : Track {
            public static readonly DependencyProperty ThumbStyleProperty = DependencyProperty.Register(
                "ThumbStyle", typeof(Style), typeof(DarkTrack), new PropertyMetadata(null, OnThumbStyleChanged));

            public DarkTrack() {
                // Created in the constructor because the factory sets ThumbStyle after
                // construction, and OnThumbStyleChanged needs a thumb to style.
                Thumb = new Thumb();
            }

            private static void OnThumbStyleChanged(DependencyObject target, DependencyPropertyChangedEventArgs e) {
                ((DarkTrack)target).Thumb.Style = (Style)e.NewValue;
            }
        }
    }
}
