/*
 * Builds a modal ten-question multiple-choice quiz from the static Questions and Answers tables.
 * The constructor creates one radio-button group per question inside a scrolling list, plus a
 * footer holding a status line and a submit button. Submit reads the checked state of each
 * question's correct button. It either closes the dialog with a true result or reports the number
 * of wrong answers and leaves the window open for another attempt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuareVo {
    // Whitelist quiz on SoltanorRules.json: DialogResult is true only when all 10 answers are right.
    internal sealed class WpfRuleQuiz : Window {
        // { question, option, option, ... } with the index of the right option in Answers.
        static readonly string[][] Questions = {
            new[] { "IC 和 OOC 分别指什么？", "IC 是角色内，OOC 是角色外", "IC 是角色外，OOC 是角色内", "都是管理员指令" },
            new[] { "在直播或语音群里得知对方角色的藏身处，然后在游戏里直接去找他，这属于？", "正常扮演", "Metagaming（把角色外信息带进角色内）", "NLR" },
            new[] { "下列哪一项属于 Powergaming？", "进入剧情前先观察", "在 OOC 频道交流", "强行扮演现实中不可能的动作，不给对方回应机会", "给对方留出回应的空间" },
            new[] { "角色被击倒复活后，按照新生规则（NLR）应当？", "立刻回到现场报复", "不记得击倒前的事件，15 分钟内不返回死亡现场", "把经过告诉朋友让他们去报仇" },
            new[] { "没有任何角色内起因就攻击、击倒其他角色，这属于？", "RDM（恶意杀人）", "VDM（开车撞人）", "正常冲突" },
            new[] { "把车辆当作武器随意撞击玩家，这属于？", "Metagaming", "正常驾驶", "VDM（开车撞人）" },
            new[] { "使用外挂或修改器会受到什么处理？", "口头警告", "永久封禁", "没有处理" },
            new[] { "发现游戏漏洞时应该怎么做？", "私下报告管理员", "利用漏洞赚钱", "发到群里让大家一起用" },
            new[] { "关于账号，下列说法正确的是？", "可以借给朋友使用", "可以用现实货币出售账号或物品", "账号仅限本人使用，禁止现实货币交易" },
            new[] { "进入其他玩家正在进行的剧情时，应当？", "直接打断对方", "先观察，给对方回应的空间", "在语音里辱骂对方" }
        };
        /// <summary>
        /// Each value indexes the option list, which excludes the question text at slot 0. For
        /// example, Answers[1] = 1 selects Questions[1][2]. The value must stay below that row's
        /// length minus one, or Submit throws IndexOutOfRangeException.
        /// </summary>
        static readonly int[] Answers = { 0, 1, 2, 1, 0, 2, 1, 0, 2, 1 };

        /// <summary>
        /// This array parallels Questions: options[i][k] is the button for Questions[i][k + 1],
        /// which lets Submit use Answers[i] directly as k.
        /// </summary>
        readonly RadioButton[][] options = new RadioButton[Questions.Length][];
        readonly TextBlock result;

        public WpfRuleQuiz() {
            Grid root = SoltanorWindowSkin.DialogFrame(this, "solremex · 白名单考试", 720, 640, "SOLRORA CITY  /  WHITELIST", "白名单考试 · 10 题全对通过", 72);

            StackPanel list = new StackPanel { Margin = new Thickness(26, 14, 22, 14) };
            ScrollViewer scroller = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = list
            };
            Grid.SetRow(scroller, 1);
            root.Children.Add(scroller);
            for (int i = 0; i < Questions.Length; i++) {
                TextBlock question = SoltanorWindowSkin.Text((i + 1) + ". " + Questions[i][0], 14, Brushes.White, true);
                // Only the first question gets the smaller top margin (4), so the list does not
                // start with an 18-unit gap.
                question.Margin = new Thickness(0, i == 0 ? 4 : 18, 0, 8);
                list.Children.Add(question);
                // The length is one less than the row because slot 0 of each row is the question
                // text, not an option.
                options[i] = new RadioButton[Questions[i].Length - 1];
                for (int j = 1; j < Questions[i].Length; j++) {
                    RadioButton option = new RadioButton {
                        Content = Questions[i][j], GroupName = "q" + i, FontSize = 13,
                        Foreground = SoltanorWindowSkin.Color("#DFE9FA"), Margin = new Thickness(14, 3, 0, 3)
                    };
                    options[i][j - 1] = option;
                    list.Children.Add(option);
                }
            }

            Grid footer = new Grid { Margin = new Thickness(26, 12, 24, 16) };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);
            // This hint text stays until the first failed submit replaces it with the error count
            // and a red tint.
            result = SoltanorWindowSkin.Text("10 道题必须全部答对。", 12, SoltanorWindowSkin.Subtle, false);
            footer.Children.Add(result);
            Button submit = SoltanorWindowSkin.MakeButton("提交答案", true);
            submit.Click += delegate { Submit(); };
            Grid.SetColumn(submit, 1);
            footer.Children.Add(submit);
        }

        /// <summary>
        /// A question left unanswered has IsChecked null or false, so it counts as wrong just like
        /// a wrong pick. For example, 8 right and 2 unanswered gives wrong = 2 and the message
        /// shows 2. Only the count is shown, never which questions were wrong.
        /// </summary>
        void Submit() {
            int wrong = 0;
            for (int i = 0; i < Questions.Length; i++)
                if (options[i][Answers[i]].IsChecked != true) wrong++;
            if (wrong == 0) {
                DialogResult = true;
                return;
            }
            result.Text = "有 " + wrong + " 题答错，请再检查";
            result.Foreground = SoltanorWindowSkin.Color("#FFB0B8");
        }
    }
}
