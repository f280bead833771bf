/*
 * Shows a borderless window of server rules loaded from an embedded JSON resource, with a
 * searchable list on the left and a formatted reading pane on the right. The constructor loads
 * every entry into a master list, builds the controls and then filters. Typing in the search box
 * refilters that list into the navigation ListBox, and each selection change renders the chosen
 * entry into the RichTextBox through Append. Fonts used in the pane are cached by size and weight,
 * and the header and its labels call DragWindow on mouse-down because the form has no system
 * border.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QuareVo
{
    /// <summary>
    /// One navigation entry: either a term with a single paragraph and an empty Notice, or a
    /// numbered rule with several paragraphs and an optional notice; ToString supplies the text the
    /// owner-drawn list paints.
    /// </summary>
    internal sealed class SoltanorRuleEntry
    {
        public String Title;
        public String[] Paragraphs;
        public String Notice;
        public Boolean IsTerm;
        public override String ToString() { return Title; }
    }

    internal sealed class SoltanorRulesForm : Form
    {
        /// <summary>
        /// Master list of every loaded entry; ApplyFilter copies the matching ones into navigation,
        /// so this list itself is never filtered.
        /// </summary>
        private readonly List<SoltanorRuleEntry> entries = new List<SoltanorRuleEntry>();
        private readonly ListBox navigation = new ListBox();
        private readonly TextBox search = new TextBox();
        private readonly RichTextBox document = new RichTextBox();
        private readonly Label sectionTitle = new Label();
        private readonly Label counter = new Label();
        /// <summary>
        /// Fonts created by Append, keyed by size plus B or R, so repeated renders reuse the same
        /// Font objects instead of making new ones each time.
        /// </summary>
        private readonly Dictionary<String, Font> documentFonts = new Dictionary<String, Font>();
        private readonly Color baseColor = Color.FromArgb(8, 15, 34);
        private readonly Color surface = Color.FromArgb(19, 30, 59);
        private readonly Color cyan = Color.FromArgb(104, 217, 255);
        private readonly Color light = Color.FromArgb(236, 244, 255);

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hwnd, int msg, Int32 wParam, Int32 lParam);

        public SoltanorRulesForm()
        {
            Text = "星港 · 轻RP服务器规则";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1080, 720);
            MinimumSize = new Size(840, 560);
            BackColor = baseColor;
            ForeColor = light;
            Font = new Font("Microsoft YaHei UI", 10F);
            FormBorderStyle = FormBorderStyle.None;
            // KeyPreview lets the form see Escape before the focused control does, so Escape
            // closes the window even from the search box or the list.
            KeyPreview = true;
            KeyDown += delegate(Object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { Close(); }
            };
            ShowInTaskbar = false;
            // Order matters: entries must be loaded before ApplyFilter reads them, and
            // BuildInterface must run before the filter so the search box, list and document exist
            // and are wired when the first item is selected.
            entries.AddRange(LoadRules());
            BuildInterface();
            ApplyFilter();
        }

        /// <summary>
        /// Acts only while the left mouse button is down, releasing mouse capture before sending a
        /// message to the form's own handle. It is hooked to MouseDown on the header, eyebrow and
        /// title, since the form has no border of its own.
        /// </summary>
        private void DragWindow()
        {
            if (Control.MouseButtons != MouseButtons.Left) { return; }
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 0x2, 0);
        }

        /// <summary>
        /// Builds entries from the embedded SoltanorRules.json resource. Each item in "terms" is a
        /// [title, text] pair that becomes an unnumbered entry prefixed "RP · ", and each item in
        /// "rules" is a [title, paragraph list, notice] row; terms come first, then rules. A
        /// missing resource throws InvalidOperationException, while a missing key or a row of
        /// another shape fails in the dictionary lookup or a cast.
        /// </summary>
        internal static List<SoltanorRuleEntry> LoadRules()
        {
            List<SoltanorRuleEntry> entries = new List<SoltanorRuleEntry>();
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("SoltanorRules.json"))
            {
                if (input == null)
                {
                    throw new InvalidOperationException("内置规则资源缺失，请重新编译登录器。");
                }
                using (StreamReader reader = new StreamReader(input, Encoding.UTF8))
                {
                    JavaScriptSerializer json = new JavaScriptSerializer();
                    Dictionary<String, Object> data = json.Deserialize<Dictionary<String, Object>>(reader.ReadToEnd());
                    foreach (Object item in (System.Collections.IList)data["terms"])
                    {
                        var pair = (System.Collections.IList)item;
                        entries.Add(new SoltanorRuleEntry {
                            Title = "RP · " + Convert.ToString(pair[0]),
                            Paragraphs = new String[] { Convert.ToString(pair[1]) },
                            Notice = "", IsTerm = true });
                    }
                    // Rules are numbered in file order starting at 1, because number is
                    // incremented before it is used; the third rule's title becomes "03 · "
                    // followed by its name.
                    Int32 number = 0;
                    foreach (Object item in (System.Collections.IList)data["rules"])
                    {
                        var row = (System.Collections.IList)item;
                        var body = (System.Collections.IList)row[1];
                        List<String> paragraphs = new List<String>();
                        foreach (Object paragraph in body) { paragraphs.Add(Convert.ToString(paragraph)); }
                        number++;
                        entries.Add(new SoltanorRuleEntry { Title = number.ToString("00") + " · " + Convert.ToString(row[0]),
                            Paragraphs = paragraphs.ToArray(), Notice = Convert.ToString(row[2]), IsTerm = false });
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Lays out a two-row root: a 116-pixel header holding the title block and a close button
        /// spanning both header rows, over a body split into a 275-pixel left column and a right
        /// column that takes the rest. The left column stacks the search label, search box, list
        /// caption and list; the right stacks the section title, the document and a 39-pixel footer
        /// line. Layout is suspended throughout and resumed once at the end.
        /// </summary>
        private void BuildInterface()
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.Font;
            // Clearing first means the form only ever holds the root panel built here.
            Controls.Clear();
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill; root.Margin = Padding.Empty; root.Padding = Padding.Empty;
            root.BackColor = baseColor;
            root.ColumnCount = 1; root.RowCount = 2;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 116F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Controls.Add(root);
            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill; header.BackColor = surface;
            header.MouseDown += delegate { DragWindow(); };
            // Paints a horizontal gradient over the whole header, then a 3-pixel accent strip
            // along its bottom edge.
            header.Paint += delegate(Object sender, PaintEventArgs e)
            {
                using (LinearGradientBrush gradient = new LinearGradientBrush(header.ClientRectangle,
                    Color.FromArgb(27, 43, 91), Color.FromArgb(18, 29, 56), 0F))
                { e.Graphics.FillRectangle(gradient, header.ClientRectangle); }
                using (SolidBrush accent = new SolidBrush(Color.FromArgb(95, 105, 236)))
                { e.Graphics.FillRectangle(accent, 0, header.Height - 3, header.Width, 3); }
            };
            header.Padding = new Padding(28, 14, 26, 12); header.Margin = Padding.Empty;
            header.ColumnCount = 2; header.RowCount = 2;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.Controls.Add(header, 0, 0);
            Label eyebrow = MakeLabel("STAR HARBOR   /   LIGHT ROLEPLAY", 12F, cyan, true);
            eyebrow.Dock = DockStyle.Fill; eyebrow.TextAlign = ContentAlignment.MiddleLeft; eyebrow.Margin = Padding.Empty;
            eyebrow.MouseDown += delegate { DragWindow(); };
            header.Controls.Add(eyebrow, 0, 0);
            Label title = MakeLabel("星港 · 服务器规则中心", 20F, light, true);
            title.Dock = DockStyle.Fill; title.AutoEllipsis = true; title.TextAlign = ContentAlignment.MiddleLeft; title.Margin = Padding.Empty;
            title.MouseDown += delegate { DragWindow(); };
            header.Controls.Add(title, 0, 1);
            Button close = NewButton("关闭规则   ×", 130);
            close.Dock = DockStyle.Fill; close.Margin = new Padding(8, 19, 0, 17); close.Click += delegate { Close(); };
            header.Controls.Add(close, 1, 0); header.SetRowSpan(close, 2);

            TableLayoutPanel body = new TableLayoutPanel();
            body.Dock = DockStyle.Fill; body.Margin = Padding.Empty; body.Padding = Padding.Empty; body.BackColor = baseColor;
            body.ColumnCount = 2; body.RowCount = 1;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 275F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.Controls.Add(body, 0, 1);

            TableLayoutPanel left = new TableLayoutPanel();
            left.Dock = DockStyle.Fill; left.Margin = Padding.Empty; left.Padding = new Padding(16, 12, 16, 14);
            left.BackColor = Color.FromArgb(15, 25, 51);
            left.ColumnCount = 1; left.RowCount = 4;
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 43F));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            body.Controls.Add(left, 0, 0);
            Label searchLabel = MakeLabel("搜索术语 / 城市条例", 11F, cyan, true);
            searchLabel.Dock = DockStyle.Fill; searchLabel.TextAlign = ContentAlignment.MiddleLeft; searchLabel.Margin = Padding.Empty;
            left.Controls.Add(searchLabel, 0, 0);
            search.Dock = DockStyle.Fill; search.Margin = new Padding(0, 3, 0, 4); search.BackColor = Color.FromArgb(30, 46, 77);
            search.ForeColor = light; search.BorderStyle = BorderStyle.FixedSingle; search.Font = new Font("Microsoft YaHei UI", 11F);
            search.TextChanged += delegate { ApplyFilter(); };
            left.Controls.Add(search, 0, 1);
            Label navTitle = MakeLabel("分类导航  ·  点击查看详情", 9F, Color.FromArgb(154, 176, 205), false);
            navTitle.Dock = DockStyle.Fill; navTitle.TextAlign = ContentAlignment.MiddleLeft; navTitle.Margin = Padding.Empty;
            left.Controls.Add(navTitle, 0, 2);
            navigation.Dock = DockStyle.Fill; navigation.Margin = Padding.Empty; navigation.Font = new Font("Microsoft YaHei UI", 10F);
            navigation.BackColor = left.BackColor; navigation.ForeColor = light; navigation.BorderStyle = BorderStyle.None;
            // Owner-drawn at a fixed 32-pixel row height so that DrawNav paints each row;
            // IntegralHeight is off so the list fills its cell instead of snapping to whole items.
            navigation.IntegralHeight = false; navigation.ItemHeight = 32; navigation.DrawMode = DrawMode.OwnerDrawFixed;
            // Any selection change, including the one ApplyFilter makes, is what triggers
            // rendering of the reading pane.
            navigation.DrawItem += DrawNav; navigation.SelectedIndexChanged += delegate { RenderSelected(); };
            left.Controls.Add(navigation, 0, 3);

            TableLayoutPanel right = new TableLayoutPanel();
            right.Dock = DockStyle.Fill; right.Margin = Padding.Empty; right.Padding = new Padding(25, 18, 27, 16);
            right.BackColor = baseColor; right.ColumnCount = 1; right.RowCount = 3;
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 39F));
            body.Controls.Add(right, 1, 0);
            sectionTitle.Dock = DockStyle.Fill; sectionTitle.Margin = Padding.Empty; sectionTitle.AutoEllipsis = true;
            sectionTitle.TextAlign = ContentAlignment.MiddleLeft; sectionTitle.Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold);
            sectionTitle.ForeColor = cyan;
            right.Controls.Add(sectionTitle, 0, 0);
            document.Dock = DockStyle.Fill; document.Margin = Padding.Empty; document.ReadOnly = true; document.BorderStyle = BorderStyle.None;
            document.BackColor = baseColor; document.ForeColor = light; document.Font = new Font("Microsoft YaHei UI", 11F);
            document.ScrollBars = RichTextBoxScrollBars.Vertical; document.DetectUrls = false; document.TabStop = false;
            right.Controls.Add(document, 0, 1);
            counter.Dock = DockStyle.Fill; counter.Margin = Padding.Empty; counter.TextAlign = ContentAlignment.MiddleLeft;
            counter.ForeColor = Color.FromArgb(148, 171, 202); counter.Font = new Font("Microsoft YaHei UI", 9F);
            counter.Text = "自由不等于随意，轻松不等于乱来。尊重他人的故事。";
            right.Controls.Add(counter, 0, 2);
            ResumeLayout(true);
        }

        /// <summary>
        /// Paints one list row: a tinted background with a 3-pixel cyan bar at the left for the
        /// selected row, or the list colour otherwise, then the entry's ToString text inset 10
        /// pixels from the left and 6 from the top. An index below zero, as happens for an empty
        /// list, draws nothing.
        /// </summary>
        private void DrawNav(Object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) { return; }
            Boolean selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush background = new SolidBrush(selected ? Color.FromArgb(38, 69, 101) : navigation.BackColor))
            { e.Graphics.FillRectangle(background, e.Bounds); }
            if (selected)
            {
                using (SolidBrush accent = new SolidBrush(cyan))
                { e.Graphics.FillRectangle(accent, e.Bounds.Left, e.Bounds.Top, 3, e.Bounds.Height); }
            }
            using (SolidBrush textBrush = new SolidBrush(selected ? cyan : light))
            { e.Graphics.DrawString(navigation.Items[e.Index].ToString(), e.Font, textBrush,
                new RectangleF(e.Bounds.Left + 10, e.Bounds.Top + 6, e.Bounds.Width - 14, e.Bounds.Height - 6)); }
        }

        /// <summary>
        /// Rebuilds the list from entries, keeping each entry whose title, notice or any paragraph
        /// contains the trimmed search text, ignoring case. An empty filter matches everything,
        /// because IndexOf of an empty string returns 0, so clearing the box restores the full
        /// list.
        /// </summary>
        private void ApplyFilter()
        {
            String filter = search.Text.Trim();
            navigation.BeginUpdate(); navigation.Items.Clear();
            foreach (SoltanorRuleEntry entry in entries)
            {
                Boolean match = entry.Title.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                    || entry.Notice.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                foreach (String paragraph in entry.Paragraphs)
                {
                    if (paragraph.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) { match = true; }
                }
                if (match) { navigation.Items.Add(entry); }
            }
            navigation.EndUpdate();
            // Clearing the items resets the selection, so setting index 0 raises
            // SelectedIndexChanged and renders the first match. With no matches nothing is
            // selected and RenderSelected is never reached, so the placeholder title and text are
            // written here directly.
            if (navigation.Items.Count > 0) { navigation.SelectedIndex = 0; return; }
            sectionTitle.Text = "没有匹配的规则"; document.Text = "换一个关键词试试。";
        }

        /// <summary>
        /// Rewrites the reading pane for the selected entry. It writes a heading line, then each
        /// paragraph followed by a blank line, numbered "01   ", "02   " and so on for rules but
        /// not for terms. A highlighted notice block follows only when Notice is non-empty, and a
        /// closing footer comes last.
        /// </summary>
        private void RenderSelected()
        {
            SoltanorRuleEntry entry = navigation.SelectedItem as SoltanorRuleEntry;
            // SelectedItem is null while the list is being cleared or is empty, and in that case
            // the pane is left as it was.
            if (entry == null) { return; }
            sectionTitle.Text = entry.Title; document.Clear();
            Append("STAR HARBOR  /  LIGHT RP\n\n", cyan, true, 10F);
            for (Int32 index = 0; index < entry.Paragraphs.Length; index++)
            {
                Append((entry.IsTerm ? "" : ((index + 1).ToString("00") + "   ")) + entry.Paragraphs[index] + "\n\n",
                    light, false, 11F);
            }
            if (!String.IsNullOrEmpty(entry.Notice))
            {
                Append("特别提示\n" + entry.Notice + "\n\n", Color.FromArgb(246, 192, 118), true, 11F);
            }
            Append("本规则中心为待管理组确认的初版示例草案，正式执行标准以官方公告为准。", Color.FromArgb(148, 171, 202), false, 9F);
            // Moves the caret back to the start so a long entry is shown from its top rather than
            // scrolled to its end.
            document.SelectionStart = 0; document.ScrollToCaret();
        }

        /// <summary>
        /// Appends styled text at the end of the document. The caret is placed at the end with
        /// nothing selected, so the colour and font set on the selection apply to the text added
        /// next. For example, size 11 bold looks up the key "11B" and creates that font only on its
        /// first use.
        /// </summary>
        private void Append(String value, Color color, Boolean bold, Single fontSize)
        {
            document.SelectionStart = document.TextLength; document.SelectionLength = 0;
            String fontKey = fontSize.ToString() + (bold ? "B" : "R");
            Font font;
            if (!documentFonts.TryGetValue(fontKey, out font)) { font = new Font("Microsoft YaHei UI", fontSize, bold ? FontStyle.Bold : FontStyle.Regular); documentFonts[fontKey] = font; }
            document.SelectionColor = color; document.SelectionFont = font;
            document.AppendText(value);
        }

        /// <summary>
        /// Builds a label that does not size itself; callers set its dock, alignment and margin
        /// afterwards.
        /// </summary>
        private Label MakeLabel(String value, Single size, Color color, Boolean bold)
        {
            return new Label { Text = value, ForeColor = color, Font = new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular), AutoSize = false };
        }

        /// <summary>
        /// Creates a flat, 38-pixel-high button in the form's colours with a hand cursor; the close
        /// button is then docked to fill its cell, which overrides the width given here.
        /// </summary>
        private Button NewButton(String value, Int32 width)
        {
            Button button = new Button { Text = value, Width = width, Height = 38, BackColor = Color.FromArgb(41, 65, 106),
                ForeColor = light, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            button.FlatAppearance.BorderColor = Color.FromArgb(89, 122, 213);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(64, 90, 154);
            return button;
        }
    }
}
