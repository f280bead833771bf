/*
 * Saves a PNG snapshot of a new LauncherForm at a fixed 980×640 client size. The form is shown
 * almost transparent and kept out of the taskbar so it can lay out, is drawn into a bitmap the
 * size of its client area, and is then closed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace QuareVo
{
    internal static class PreviewRenderer
    {
        public static void Render(String path)
        {
            using (LauncherForm form = new LauncherForm())
            {
                form.ClientSize = new Size(980, 640);
                form.ShowInTaskbar = false;
                form.Opacity = 0.01;
                form.Show();
                // Processes pending window messages so the just-shown form can lay out and paint
                // before it is captured.
                Application.DoEvents();

                Bitmap bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
                try
                {
                    form.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                    bmp.Save(path, ImageFormat.Png);
                }
                finally
                {
                    bmp.Dispose();
                }
                form.Close();
            }
        }
    }
}
