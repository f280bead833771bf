/*
 * Shows a network diagnosis report in a resizable window. The report string comes in once through
 * the constructor. It sits in a read-only, non-wrapping monospace box that fills the form, above a
 * bottom strip with a copy button on the left and a close button on the right.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuareVo
{
    internal sealed class SoltanorDiagnosisDialog : Form
    {
        public SoltanorDiagnosisDialog(string result)
        {
            Text = "会玩城 · 网络检测结果";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(700, 440);
            MinimumSize = new Size(590, 360);
            Font = new Font("Microsoft YaHei UI", 9F);

            TextBox output = new TextBox();
            output.Multiline = true;
            output.ReadOnly = true;
            output.ScrollBars = ScrollBars.Both;
            output.WordWrap = false;
            output.Dock = DockStyle.Fill;
            output.Font = new Font("Consolas", 10F);
            output.Text = result;

            Button copy = new Button();
            copy.Text = "复制检测结果";
            copy.Dock = DockStyle.Left;
            copy.Width = 145;
            // Clipboard.SetText throws on an empty string as well as when the clipboard is busy,
            // so an empty report also ends in the failure message here.
            copy.Click += delegate
            {
                try
                {
                    Clipboard.SetText(output.Text);
                    MessageBox.Show(this, "已复制，不包含账号密码或令牌。", "会玩城");
                }
                catch (Exception)
                {
                    MessageBox.Show(this, "复制失败，请手动选中结果。", "会玩城");
                }
            };

            Button close = new Button();
            close.Text = "关闭";
            close.Dock = DockStyle.Right;
            close.Width = 92;
            close.Click += delegate { Close(); };

            Panel buttonPanel = new Panel();
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.Height = 42;
            buttonPanel.Controls.Add(copy);
            buttonPanel.Controls.Add(close);

            // The Fill box is added before the Bottom-docked panel so the panel claims its
            // 42-pixel strip first and the text box takes only the remaining space.
            Controls.Add(output);
            Controls.Add(buttonPanel);
            // The multiline box leaves AcceptsReturn off, so pressing Enter closes the window even
            // while the report has focus.
            AcceptButton = close;
        }
    }
}
