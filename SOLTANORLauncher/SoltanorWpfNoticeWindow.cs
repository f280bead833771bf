/*
 * Builds a borderless, transparent, fixed-size notice dialog entirely in code and centres it over
 * the owner window. A rounded border holds a three-row grid: a draggable header showing the title,
 * a scrolling wrapped body, and one button that closes the dialog.
 */
using System.Windows;
using System.Windows.Input;

namespace QuareVo {
  internal sealed class SoltanorWpfNoticeWindow : Window {
    public SoltanorWpfNoticeWindow(Window owner, string title, string body) {
      Owner = owner;
      Title = "solremex · 城市公告";
      Width = 650;
      Height = 475;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      // With no system chrome there is no title bar, so the header's drag handler is the only way
      // to move the window; WPF also refuses AllowsTransparency unless WindowStyle is None.
      WindowStyle = WindowStyle.None;
      ResizeMode = ResizeMode.NoResize;
      AllowsTransparency = true;
      Background = System.Windows.Media.Brushes.Transparent;
      ShowInTaskbar = false;

      var border = new System.Windows.Controls.Border {
        CornerRadius=new CornerRadius(18), Background=ColorBrush("#111C37"),
        BorderBrush=ColorBrush("#435D95"), BorderThickness=new Thickness(1)
      };
      Content = border;
      var root = new System.Windows.Controls.Grid();
      // The rows are a fixed 72-pixel header, a star row that takes whatever height remains for
      // the body, and a fixed 65-pixel button strip.
      root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height=new GridLength(72) });
      root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height=new GridLength(1, GridUnitType.Star) });
      root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height=new GridLength(65) });
      border.Child = root;

      var header = new System.Windows.Controls.Border {
        Background=ColorBrush("#1D305A"), CornerRadius=new CornerRadius(18,18,0,0)
      };
      // DragMove throws when the left button is not pressed, so its exceptions are swallowed
      // rather than reaching the dispatcher.
      header.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e){ try{ DragMove(); }catch{} };
      System.Windows.Controls.Grid.SetRow(header,0);
      root.Children.Add(header);
      // A blank or whitespace-only title falls back to a default label, and long titles are cut
      // with an ellipsis rather than wrapped.
      header.Child = new System.Windows.Controls.TextBlock {
        Text="SOLRORA CITY  /  "+(string.IsNullOrWhiteSpace(title)?"城市公告":title), Foreground=System.Windows.Media.Brushes.White, FontSize=19, FontWeight=System.Windows.FontWeights.Bold, VerticalAlignment=System.Windows.VerticalAlignment.Center, Margin=new Thickness(23,0,23,0), TextTrimming=System.Windows.TextTrimming.CharacterEllipsis
      };

      var scroll = new System.Windows.Controls.ScrollViewer {
        Padding=new Thickness(24,18,24,14),VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto
      };
      System.Windows.Controls.Grid.SetRow(scroll,1);
      root.Children.Add(scroll);
      // A blank body shows placeholder text; long text wraps, and the ScrollViewer shows a bar
      // only when the text overflows.
      scroll.Content = new System.Windows.Controls.TextBlock {
        Text=string.IsNullOrWhiteSpace(body)?"暂无公告":body, Foreground=ColorBrush("#D5E4FF"), FontSize=14, TextWrapping=TextWrapping.Wrap, LineHeight=27
      };

      // Button styling comes from the login window's shared factory.
      var close = WpfLoginWindow.MakeButton("知道了", ColorBrush("#515FCC"), System.Windows.Media.Brushes.White, true);
      close.Width=122; close.Height=40;
      close.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;
      close.Margin=new Thickness(0,10,22,15);
      close.Click += delegate { Close(); };
      System.Windows.Controls.Grid.SetRow(close,2);
      root.Children.Add(close);
    }

    /// <summary>
    /// Parses a hex colour string such as "#111C37" into a brush; a malformed string makes the
    /// converter throw.
    /// </summary>
    static System.Windows.Media.Brush ColorBrush(string value) { return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value); }
  }
}
