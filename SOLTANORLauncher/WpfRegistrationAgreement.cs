/*
 * Shows a fixed registration agreement in a modal dialog built on the shared window skin. It
 * places a bordered, scrollable reader in grid row 1 and a single confirm button in row 2 of the
 * frame that DialogFrame returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuareVo {
    // Registration agreement: DialogResult is true only after "我已阅读".
    internal sealed class WpfRegistrationAgreement : Window {
        /// <summary>
        /// The \n breaks separate the sections; the TextBlock shows them as line breaks and blank
        /// lines, so no further layout code is needed.
        /// </summary>
        const string AgreementText =
            "欢迎注册会玩城（solremex）玩家账号。注册前请阅读以下约定，点击“我已阅读”即表示你已了解并同意。\n\n" +
            "一、账号\n账号仅限本人使用，请妥善保管密码。禁止出借、转让账号，禁止以现实货币买卖账号或游戏内物品。\n\n" +
            "二、游戏行为\n进入会玩城即表示你同意遵守服务器规则与 RP 规范：尊重其他玩家，区分 IC 与 OOC，不使用外挂、修改器，不利用游戏漏洞。\n\n" +
            "三、违规处理\n违反协议或服务器规则的账号，管理员可视情节给予警告、限制或封禁；使用外挂一律永久封禁。\n\n" +
            "四、账号信息\n注册时填写的账号名称与邮箱仅用于登录、找回账号和必要的联系。\n\n" +
            "五、服务说明\n服务器可能因维护或更新暂时关闭。游戏内的角色、物品与货币不具有现实价值。\n\n" +
            "六、协议更新\n本协议以会玩城登录器和官网公布的最新版本为准。";

        public WpfRegistrationAgreement() {
            Grid root = SoltanorWindowSkin.DialogFrame(this, "solremex · 注册协议", 620, 560, "SOLRORA CITY  /  AGREEMENT", "会玩城 · 注册协议", 72);

            Border reader = new Border {
                Margin = new Thickness(24, 18, 24, 6), Background = SoltanorWindowSkin.Surface,
                BorderBrush = SoltanorWindowSkin.Stroke, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12)
            };
            Grid.SetRow(reader, 1);
            root.Children.Add(reader);
            TextBlock text = SoltanorWindowSkin.Text(AgreementText, 13, SoltanorWindowSkin.Color("#DFE9FA"), false);
            // A 24-unit line height on 13-point text adds extra leading, and Top alignment keeps
            // short text at the top of the viewport instead of letting it float.
            text.LineHeight = 24;
            text.VerticalAlignment = VerticalAlignment.Top;
            // With horizontal scrolling disabled, the ScrollViewer limits the content to its own
            // width. The vertical bar appears only when the text is taller than the reader.
            reader.Child = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(22, 18, 22, 18), Content = text
            };

            Button read = SoltanorWindowSkin.MakeButton("我已阅读", true);
            read.Width = 140;
            read.HorizontalAlignment = HorizontalAlignment.Right;
            read.VerticalAlignment = VerticalAlignment.Center;
            read.Margin = new Thickness(0, 0, 24, 0);
            // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog
            // return true. Closing the window any other way leaves the result unset.
            read.Click += delegate { DialogResult = true; };
            Grid.SetRow(read, 2);
            root.Children.Add(read);
        }
    }
}
