using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BunnySnap
{
    /// <summary>
    /// The small desktop launcher: a click captures, a drag moves it, a right-click hides it.
    /// </summary>
    internal sealed class FloatingLauncherForm : Form
    {
        private readonly BunnySnapContext context;
        private readonly ToolTip toolTip = new ToolTip();
        private Point downPoint;
        private bool dragging;

        public FloatingLauncherForm(BunnySnapContext owner)
        {
            context = owner;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(56, 56);
            BackColor = Color.White;
            DoubleBuffered = true;
            Location = new Point(owner.Settings.FloatingLauncherX, owner.Settings.FloatingLauncherY);
            EnsureVisibleLocation();
            RefreshLauncher();
        }

        public void EnsureVisibleLocation()
        {
            foreach (Screen screen in Screen.AllScreens)
                if (screen.WorkingArea.IntersectsWith(Bounds)) return;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 24, area.Bottom - Height - 24);
        }

        public void RefreshLauncher()
        {
            toolTip.SetToolTip(this, "单击截图（" + context.Settings.HotKeyText + "）");
            TopMost = false;
            TopMost = true;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // A plain placeholder bunny: the character 兔 in a filled circle.
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle circle = new Rectangle(2, 2, ClientSize.Width - 5, ClientSize.Height - 5);
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(255, 138, 170)))
                e.Graphics.FillEllipse(fill, circle);
            using (Font font = new Font("Microsoft YaHei UI", 20f, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, "兔", font, circle, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            downPoint = e.Location;
            dragging = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button != MouseButtons.Left) return;
            Size drag = SystemInformation.DragSize;
            if (Math.Abs(e.X - downPoint.X) > drag.Width || Math.Abs(e.Y - downPoint.Y) > drag.Height) dragging = true;
            if (dragging) Location = new Point(Left + e.X - downPoint.X, Top + e.Y - downPoint.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right) context.SetFloatingLauncherVisible(false, true);
            else if (e.Button == MouseButtons.Left && dragging) context.SaveFloatingLauncherLocation(Location);
            else if (e.Button == MouseButtons.Left) context.BeginCapture();
            dragging = false;
        }
    }
}
