/*
 * Builds a two-pane rules browser: a fixed 250-unit list of entries from
 * SoltanorRulesForm.LoadRules on the left and a scrollable reader on the right. Each selection
 * change rebuilds the reader's content from the selected entry's title, paragraphs and optional
 * notice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuareVo {
    // WPF view of the embedded SoltanorRules.json entries (loaded by SoltanorRulesForm.LoadRules).
    internal sealed class WpfRulesWindow : Window {
        /// <summary>
        /// This single panel is reused for every entry. ShowEntry clears it before adding new
        /// content so that entries never stack up.
        /// </summary>
        readonly StackPanel page;

        public WpfRulesWindow() {
            Grid root = SoltanorWindowSkin.DialogFrame(this, "solremex · 服务器规则", 900, 600, "SOLRORA CITY  /  SERVER RULES", "会玩城 · 服务器规则", 0);

            Grid body = new Grid { Margin = new Thickness(22, 18, 22, 22) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            ListBox titles = new ListBox {
                Background = SoltanorWindowSkin.Surface, Foreground = Brushes.White, FontSize = 13,
                BorderBrush = SoltanorWindowSkin.Stroke, BorderThickness = new Thickness(1),
                Padding = new Thickness(6), Margin = new Thickness(0, 0, 16, 0),
                ItemsSource = SoltanorRulesForm.LoadRules()
            };
            body.Children.Add(titles);

            Border reader = new Border {
                Background = SoltanorWindowSkin.Surface, BorderBrush = SoltanorWindowSkin.Stroke,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12)
            };
            Grid.SetColumn(reader, 1);
            body.Children.Add(reader);
            page = new StackPanel();
            reader.Child = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(26, 22, 26, 22), Content = page
            };

            // The handler is attached before SelectedIndex is set, so selecting index 0 fires it
            // and the first entry shows as soon as the window opens.
            titles.SelectionChanged += delegate { ShowEntry(titles.SelectedItem as SoltanorRuleEntry); };
            titles.SelectedIndex = 0;
        }

        void ShowEntry(SoltanorRuleEntry entry) {
            page.Children.Clear();
            // A null entry leaves the reader empty. This happens when the selection is cleared or
            // the item is not a SoltanorRuleEntry.
            if (entry == null) return;
            TextBlock heading = SoltanorWindowSkin.Text(entry.Title, 22, Brushes.White, true);
            heading.Margin = new Thickness(0, 0, 0, 16);
            page.Children.Add(heading);
            // A null Paragraphs array is treated as empty, so an entry can consist of a heading
            // alone.
            foreach (string paragraph in entry.Paragraphs ?? new string[0]) {
                TextBlock text = SoltanorWindowSkin.Text(paragraph, 14, SoltanorWindowSkin.Color("#DFE9FA"), false);
                text.LineHeight = 26;
                text.Margin = new Thickness(0, 0, 0, 12);
                page.Children.Add(text);
            }
            // The notice box appears only when the text has at least one non-whitespace character,
            // and it is always placed after the paragraphs.
            if (!string.IsNullOrWhiteSpace(entry.Notice)) {
                Border notice = new Border {
                    Background = SoltanorWindowSkin.Color("#2A2440"), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(15, 11, 15, 11), Margin = new Thickness(0, 8, 0, 0),
                    Child = SoltanorWindowSkin.Text("注意：" + entry.Notice, 13, SoltanorWindowSkin.Color("#FFD6AB"), true)
                };
                page.Children.Add(notice);
            }
        }
    }
}
