/*
 * Displays node latency results in a borderless dialog that does no measuring itself: the owner
 * passes a refresh callback, and the window only shows what it is given. The refresh button calls
 * that callback unless SetBusy(true) has marked a run as pending; SetBusy also disables the button
 * and shows the busy message. SetResults rebuilds every row from the array it receives and updates
 * the summary count and, when given a real time, the timestamp line. The constructor ends with
 * SetResults(null, DateTime.MinValue), so the window opens on its empty state.
 */
using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuareVo {
    internal sealed class WpfPeerLatencyWindow : Window {
        /// <summary>
        /// Callback supplied by the owner; it is the only way this window starts a new measurement.
        /// </summary>
        readonly Action refreshAction;
        readonly StackPanel rows;
        readonly TextBlock summary;
        readonly TextBlock timestamp;
        readonly Button refreshButton;
        /// <summary>
        /// Set only by SetBusy. While it is true, refresh clicks are ignored and SetResults leaves
        /// the summary alone when the list is empty.
        /// </summary>
        bool busy;
        /// <summary>
        /// The last array passed to SetResults; it is overwritten on every call, including the
        /// initial null.
        /// </summary>
        SoltanorPeerLatency[] previous;
        DateTime previousAt;

        /// <summary>
        /// The cast holds because BrushConverter returns a SolidColorBrush for "#RRGGBB" text.
        /// </summary>
        static SolidColorBrush ColorBrush(string hex) {
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }
        /// <summary>
        /// No wrapping is set, so long text stays on one line and is cut with an ellipsis.
        /// </summary>
        static TextBlock Label(string value, double size, Brush color, FontWeight weight) {
            return new TextBlock { Text = value, FontSize = size, Foreground = color, FontWeight = weight,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        }

        public WpfPeerLatencyWindow(Window owner, Action refresh) {
            refreshAction = refresh;
            Owner = owner;
            Title = "会玩城 · 节点延迟";
            Width = 684;
            Height = 600;
            MinWidth = 684;
            MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            UseLayoutRounding = false;
            SnapsToDevicePixels = false;

            Border shell = new Border { Background = ColorBrush("#0C1630"),
                BorderBrush = ColorBrush("#4C65A7"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18) };
            Content = shell;
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(95) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(77) });
            shell.Child = root;

            Border header = new Border { Background = ColorBrush("#192A54"),
                Padding = new Thickness(23, 13, 21, 13), CornerRadius = new CornerRadius(18, 18, 0, 0) };
            // Pressing the header drags the window; DragMove throws when the left button is not
            // pressed, and the empty catch ignores that.
            header.MouseLeftButtonDown += delegate { try { DragMove(); } catch { } };
            Grid.SetRow(header, 0);
            root.Children.Add(header);
            Grid headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Child = headerGrid;
            StackPanel intro = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            intro.Children.Add(Label("SOLRORA CITY / NODE LATENCY", 11, ColorBrush("#78DAFF"), FontWeights.Bold));
            TextBlock title = Label("组网节点延迟", 21, Brushes.White, FontWeights.Bold);
            title.Margin = new Thickness(0, 6, 0, 0);
            intro.Children.Add(title);
            headerGrid.Children.Add(intro);
            Button close = WpfLoginWindow.MakeButton("×", ColorBrush("#2C3E68"), Brushes.White, false);
            close.Height = 36;
            close.Width = 44;
            close.FontSize = 20;
            close.Click += delegate { Close(); };
            Grid.SetColumn(close, 1);
            headerGrid.Children.Add(close);

            // Row 0 holds fixed column headings and row 1 the scrolling list, whose right column
            // shows right-aligned latency values.
            Grid content = new Grid { Margin = new Thickness(22, 20, 22, 7) };
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(47) });
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(content, 1);
            root.Children.Add(content);
            Grid columns = new Grid();
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });
            columns.Children.Add(Label("节点位置 / 名称", 12, ColorBrush("#AFC5EF"), FontWeights.SemiBold));
            TextBlock latency = Label("延迟", 12, ColorBrush("#AFC5EF"), FontWeights.SemiBold);
            latency.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(latency, 1);
            columns.Children.Add(latency);
            content.Children.Add(columns);
            ScrollViewer scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = Brushes.Transparent };
            Grid.SetRow(scroller, 1);
            content.Children.Add(scroller);
            // rows is the only part rebuilt after construction; SetResults clears and refills it
            // on every call.
            rows = new StackPanel();
            scroller.Content = rows;

            Grid footer = new Grid { Margin = new Thickness(22, 11, 22, 19) };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);
            StackPanel statusText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            summary = Label("正在检测节点延迟…", 12, ColorBrush("#B5CEFF"), FontWeights.SemiBold);
            timestamp = Label("节点响应参考值，不代表游戏内延迟", 10, ColorBrush("#839CC8"), FontWeights.Normal);
            timestamp.Margin = new Thickness(0, 5, 0, 0);
            statusText.Children.Add(summary);
            statusText.Children.Add(timestamp);
            footer.Children.Add(statusText);
            refreshButton = WpfLoginWindow.MakeButton("重新测速", ColorBrush("#3C5FD4"), Brushes.White, true);
            refreshButton.Height = 40;
            // The busy check works alongside the disabled state set by SetBusy, so refreshAction
            // is not called again while a run is pending.
            refreshButton.Click += delegate { if (!busy) refreshAction(); };
            Grid.SetColumn(refreshButton, 1);
            footer.Children.Add(refreshButton);
            // Shows the empty placeholder at start. DateTime.MinValue means "no time", so the
            // timestamp line keeps its default note.
            SetResults(null, DateTime.MinValue);
        }

        /// <summary>
        /// pending true disables refresh and shows the busy message. false only re-enables the
        /// button, so the summary keeps its text until SetResults rewrites it.
        /// </summary>
        public void SetBusy(bool pending) {
            busy = pending;
            refreshButton.IsEnabled = !pending;
            if (pending) summary.Text = "正在检测节点延迟…";
        }

        /// <summary>
        /// Replaces all rows on every call, and values may be null or empty. It changes the
        /// window's WPF elements, so it has to run on the window's thread.
        /// </summary>
        public void SetResults(SoltanorPeerLatency[] values, DateTime atUtc) {
            previous = values;
            previousAt = atUtc;
            rows.Children.Clear();
            // Empty results show one placeholder card. The summary switches to the waiting text
            // only when not busy, so a pending run keeps its busy message.
            if (values == null || values.Length == 0) {
                Border empty = new Border { CornerRadius = new CornerRadius(10), Background = ColorBrush("#172849"),
                    Height = 76, Margin = new Thickness(0, 3, 0, 10) };
                empty.Child = Label("尚无测速结果，点击右下角重新测速。", 13, ColorBrush("#A9BEDD"), FontWeights.Normal);
                empty.Padding = new Thickness(16, 0, 16, 0);
                rows.Children.Add(empty);
                if (!busy) summary.Text = "等待测速";
                return;
            }
            int available = 0;
            for (int i = 0; i < values.Length; i++) {
                SoltanorPeerLatency item = values[i];
                if (item.Available) available++;
                // Rows alternate fill by even or odd index. Only the first array element gets the
                // highlighted border, and only if it is available, so the caller's ordering
                // decides which node is marked.
                Border row = new Border { Background = i % 2 == 0 ? ColorBrush("#192A50") : ColorBrush("#152340"),
                    BorderBrush = i == 0 && item.Available ? ColorBrush("#4775CB") : ColorBrush("#26395F"),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11),
                    Margin = new Thickness(0, 0, 0, 9), Padding = new Thickness(16, 10, 15, 10), Height = 62 };
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                StackPanel nameText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                nameText.Children.Add(Label(item.Name, 13, ColorBrush("#EFF5FF"), FontWeights.SemiBold));
                Uri host;
                // Only URLs that parse as absolute add a second line, and it shows just the host,
                // without scheme, port or path; otherwise the row shows the name alone.
                if (Uri.TryCreate(item.Url, UriKind.Absolute, out host)) {
                    TextBlock url = Label(host.Host, 10, ColorBrush("#8CA6D0"), FontWeights.Normal);
                    url.Margin = new Thickness(0, 4, 0, 0);
                    nameText.Children.Add(url);
                }
                grid.Children.Add(nameText);
                // Unavailable entries show the timeout text instead of ElapsedMs, in the warning
                // color.
                TextBlock delay = Label(item.Available ? "延迟 " + item.ElapsedMs + " ms" : "超时",
                    14, item.Available ? ColorBrush("#83ECD1") : ColorBrush("#F6A6B1"), FontWeights.Bold);
                delay.TextAlignment = TextAlignment.Right;
                Grid.SetColumn(delay, 1);
                grid.Children.Add(delay);
                row.Child = grid;
                rows.Children.Add(row);
            }
            // For example, three entries with two available give "可连接 2 / 3 个节点". This overwrites
            // any busy message even if busy is still true.
            summary.Text = "可连接 " + available + " / " + values.Length + " 个节点";
            // DateTime.MinValue skips this, so the previous timestamp text stays. ToLocalTime
            // treats the value as UTC unless its Kind is Local.
            if (atUtc != DateTime.MinValue)
                timestamp.Text = "更新于 " + atUtc.ToLocalTime().ToString("HH:mm:ss") + " · 不代表游戏内延迟";
        }
    }
}
