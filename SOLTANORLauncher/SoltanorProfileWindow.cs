/*
 * Builds a borderless, transparent profile window owned by a parent window that shows the
 * signed-in username and offers two actions. A shell border holds a three-row grid: a fixed
 * 104-pixel header, a content area that takes the remaining height, and a fixed 72-pixel action
 * bar. Closing with the back button or Escape leaves SignOutRequested false, while the sign-out
 * button sets it true before closing, so the caller checks it once the window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuareVo {
    internal sealed class SoltanorProfileWindow : Window {
        public SoltanorProfileWindow(Window parent, string username) {
            Owner = parent;
            Title = "solremex · 个人中心";
            Width = 640;
            Height = 430;
            // Minimum size equals the initial size and resizing is disabled, so the window stays
            // at 640 by 430.
            MinWidth = 640;
            MinHeight = 430;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None;
            // WPF only allows a transparent window when WindowStyle is None, so these two settings
            // must stay together.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            Border shell = SoltanorWindowSkin.Shell(19);
            Content = shell;
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(104) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });
            shell.Child = root;
            Border header = SoltanorWindowSkin.HeaderBar(this, "SOLRORA CITY  /  PLAYER CENTER", "个人中心");
            Grid.SetRow(header, 0);
            root.Children.Add(header);
            StackPanel content = new StackPanel { Margin = new Thickness(30, 28, 30, 12) };
            Grid.SetRow(content, 1);
            root.Children.Add(content);
            content.Children.Add(SoltanorWindowSkin.Text("当前登录账号", 12, SoltanorWindowSkin.Accent, true));
            Border identity = new Border {
                Margin = new Thickness(0, 12, 0, 18),
                Background = SoltanorWindowSkin.Surface,
                BorderBrush = SoltanorWindowSkin.Stroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 18, 18, 18)
            };
            StackPanel identityPanel = new StackPanel();
            // A null username is shown as an empty line instead of being passed on as null.
            identityPanel.Children.Add(SoltanorWindowSkin.Text(username ?? "", 24, Brushes.White, true));
            TextBlock hint = SoltanorWindowSkin.Text("会玩城认证玩家", 12, SoltanorWindowSkin.Subtle, false);
            hint.Margin = new Thickness(0, 8, 0, 0);
            identityPanel.Children.Add(hint);
            identity.Child = identityPanel;
            content.Children.Add(identity);
            content.Children.Add(SoltanorWindowSkin.Text("账号与游戏身份由会玩城服务器管理。", 12, SoltanorWindowSkin.Subtle, false));
            Grid actions = new Grid { Margin = new Thickness(30, 10, 30, 18) };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The sign-out button gets a fixed 158-pixel column on the right; the back button sits
            // in the star column, held to 100 pixels and aligned left.
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(158) });
            Grid.SetRow(actions, 2);
            root.Children.Add(actions);
            Button back = SoltanorWindowSkin.MakeButton("返回", false);
            back.Width = 100;
            back.HorizontalAlignment = HorizontalAlignment.Left;
            back.Click += (sender, e) => Close();
            actions.Children.Add(back);
            Button signOut = SoltanorWindowSkin.MakeButton("退出当前账号", true);
            signOut.Click += (sender, e) => {
                // The flag is set before Close so it already holds when the caller resumes after
                // the window closes.
                SignOutRequested = true;
                Close();
            };
            Grid.SetColumn(signOut, 1);
            actions.Children.Add(signOut);
            KeyDown += (sender, e) => {
                // Escape behaves like the back button and never requests sign-out.
                if (e.Key == Key.Escape) {
                    Close();
                }
            };
        }

        /// <summary>
        /// Starts false and is set true only by the sign-out button's click handler.
        /// </summary>
        public bool SignOutRequested { get; private set; }
    }
}
