using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BunnySnap
{
    /// <summary>
    /// An image pinned on top of the screen, which can be moved, flipped, zoomed and turned.
    /// </summary>
    internal sealed class PinForm : Form
    {
        private const int IconSize = 16;
        private readonly BunnySnapContext context;
        private readonly Bitmap original;
        private Bitmap shown;
        private bool flipX;
        private bool flipY;
        private int zoom = 100;
        private float angle;
        private Point downPoint;
        private bool rotateArmed;
        private bool rotating;
        private PointF center;
        private double angleAtDown;
        private double pointerAngleAtDown;

        public PinForm(BunnySnapContext owner, Bitmap bitmap, Point location)
        {
            context = owner;
            original = bitmap;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Location = location;
            ClientSize = bitmap.Size;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Font = new Font("Microsoft YaHei UI", 9f);
            menu.Items.Add("复制", null, delegate { Clipboard.SetImage(new Bitmap(shown)); });
            menu.Items.Add("保存", null, delegate
            {
                context.ShowTrayMessage("兔截", "已保存到 " + context.Settings.SaveToLibrary(shown), ToolTipIcon.Info);
            });
            menu.Items.Add("关闭", null, delegate { Close(); });
            ContextMenuStrip = menu;
            UpdateView();
        }

        private Rectangle IconBounds
        {
            get { return new Rectangle(ClientSize.Width - IconSize, 0, IconSize, IconSize); }
        }

        /// <summary>
        /// Renders the image as shown, zoomed, flipped and turned about its centre, and sizes the
        /// window to hold it with its centre kept in place.
        /// </summary>
        private void UpdateView()
        {
            float scale = zoom / 100f;
            double radians = angle * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
            int width = Math.Max(1, (int)Math.Round(original.Width * scale * cos + original.Height * scale * sin));
            int height = Math.Max(1, (int)Math.Round(original.Width * scale * sin + original.Height * scale * cos));
            Bitmap view = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(view))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.TranslateTransform(width / 2f, height / 2f);
                g.RotateTransform(angle);
                g.ScaleTransform(flipX ? -scale : scale, flipY ? -scale : scale);
                g.DrawImage(original, -original.Width / 2f, -original.Height / 2f, original.Width, original.Height);
            }
            if (shown != null) shown.Dispose();
            shown = view;
            Point middle = new Point(Left + Width / 2, Top + Height / 2);
            ClientSize = view.Size;
            Location = new Point(middle.X - Width / 2, middle.Y - Height / 2);
            Invalidate();
        }

        private void Zoom(int step)
        {
            zoom = Math.Max(10, Math.Min(800, zoom + step));
            UpdateView();
        }

        private double PointerAngle(Point client)
        {
            return Math.Atan2(Top + client.Y - center.Y, Left + client.X - center.X) * 180 / Math.PI;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImageUnscaled(shown, 0, 0);
            Rectangle icon = IconBounds;
            e.Graphics.FillRectangle(Brushes.White, icon);
            TextRenderer.DrawText(e.Graphics, ">", Font, icon, rotateArmed ? Color.Red : Color.Black,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A click takes the keyboard, which Mono without a window manager does not give.
            Focus();
            if (e.Button != MouseButtons.Left) return;
            downPoint = e.Location;
            if (IconBounds.Contains(e.Location))
            {
                rotateArmed = !rotateArmed;
                Invalidate();
            }
            else if (rotateArmed && e.X >= ClientSize.Width - 2 * IconSize && e.Y >= ClientSize.Height - 2 * IconSize)
            {
                // The turn follows the pointer's angle about the image's centre on the screen.
                rotating = true;
                center = new PointF(Left + Width / 2f, Top + Height / 2f);
                angleAtDown = angle;
                pointerAngleAtDown = PointerAngle(e.Location);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button != MouseButtons.Left) return;
            if (rotating)
            {
                angle = (float)(angleAtDown + PointerAngle(e.Location) - pointerAngleAtDown);
                UpdateView();
            }
            else Location = new Point(Left + e.X - downPoint.X, Top + e.Y - downPoint.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!rotating) return;
            rotating = false;
            rotateArmed = false;
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Zoom(e.Delta > 0 ? 10 : -10);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) Close();
            else if (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add) Zoom(10);
            else if (e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract) Zoom(-10);
            else if (e.KeyCode == Keys.H || e.KeyCode == Keys.V)
            {
                if (e.KeyCode == Keys.H) flipX = !flipX;
                else flipY = !flipY;
                UpdateView();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            original.Dispose();
            shown.Dispose();
        }
    }
}
