using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BunnySnap
{
    /// <summary>
    /// Lists past captures, newest first, to pin or copy one.
    /// </summary>
    internal sealed class HistoryForm : Form
    {
        private readonly BunnySnapContext context;
        private readonly ListView list = new ListView();
        private readonly ImageList thumbnails = new ImageList();

        public HistoryForm(BunnySnapContext owner)
        {
            context = owner;
            Text = "兔截 · 历史记录";
            Font = new Font("Microsoft YaHei UI", 9f);
            ClientSize = new Size(720, 480);
            thumbnails.ImageSize = new Size(160, 100);
            thumbnails.ColorDepth = ColorDepth.Depth32Bit;
            list.Dock = DockStyle.Fill;
            list.LargeImageList = thumbnails;
            list.MultiSelect = false;
            list.DoubleClick += delegate { PinSelected(); };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("贴图", null, delegate { PinSelected(); });
            menu.Items.Add("复制", null, delegate
            {
                if (list.SelectedItems.Count == 0) return;
                Clipboard.SetImage(ReadImage((string)list.SelectedItems[0].Tag));
            });
            list.ContextMenuStrip = menu;
            Controls.Add(list);

            foreach (FileInfo file in AppSettings.HistoryFiles())
            {
                using (Bitmap image = ReadImage(file.FullName)) thumbnails.Images.Add(Thumbnail(image));
                ListViewItem item = list.Items.Add(file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"), thumbnails.Images.Count - 1);
                item.Tag = file.FullName;
            }
        }

        /// <summary>
        /// Reads the image through memory so the file is not kept locked and TrimHistory can delete it.
        /// </summary>
        private static Bitmap ReadImage(string path)
        {
            using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
            using (Image image = Image.FromStream(stream)) return new Bitmap(image);
        }

        private Bitmap Thumbnail(Image image)
        {
            Size box = thumbnails.ImageSize;
            float scale = Math.Min(1f, Math.Min((float)box.Width / image.Width, (float)box.Height / image.Height));
            Size size = new Size(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
            Bitmap thumbnail = new Bitmap(box.Width, box.Height);
            using (Graphics g = Graphics.FromImage(thumbnail))
                g.DrawImage(image, new Rectangle((box.Width - size.Width) / 2, (box.Height - size.Height) / 2, size.Width, size.Height));
            return thumbnail;
        }

        private void PinSelected()
        {
            if (list.SelectedItems.Count == 0) return;
            context.OpenPin(ReadImage((string)list.SelectedItems[0].Tag), Cursor.Position);
        }
    }
}
