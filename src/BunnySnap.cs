/*
 * Runs a tray screenshot tool: it keeps the user's settings, registers a global hotkey, draws
 * annotations and manages the app's windows. AppSettings reads and writes a key=value file under
 * local app data. Each save also updates the per-user Run registry entry. It writes PNGs either to
 * a history folder capped at HistoryLimit files or to the user's save folder. BunnySnapContext
 * loads the settings and registers the hotkey through a hidden HotKeyWindow, whose WndProc calls
 * BeginCapture. It also waits on a shared event and, when that is signalled, reveals the floating
 * launcher on the UI thread. Annotation draws one rectangle, ellipse, arrow, freehand stroke, text
 * or mosaic, shifting its selection-relative points by the selection origin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BunnySnap
{
    /// <summary>
    /// Load starts from a fresh instance and only overwrites a field when its value parses, so
    /// these initializers are the defaults for missing or bad entries.
    /// </summary>
    internal sealed class AppSettings
    {
        /// <summary>
        /// Load creates both folders, so code that runs after the first Load can expect them to
        /// exist.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BunnySnap");
        public static readonly string HistoryFolder = Path.Combine(DataFolder, "History");
        private static readonly string SettingsFile = Path.Combine(DataFolder, "settings.ini");

        public bool StartWithWindows;
        public bool ShowTips = true;
        public bool ShowFloatingLauncher = true;
        public bool AutoCopy = true;
        public string SaveFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "兔截");
        public Keys HotKey = Keys.A;
        /// <summary>
        /// Modifiers are kept as the raw bit flags passed to RegisterHotKey, so they round-trip
        /// through the file as one unsigned number.
        /// </summary>
        public uint HotKeyModifiers = NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT | NativeMethods.MOD_NOREPEAT;
        /// <summary>
        /// Load clamps values read from the file to 10..200, but assignments made elsewhere are not
        /// clamped here.
        /// </summary>
        public int HistoryLimit = 50;
        /// <summary>
        /// Both coordinates stay at int.MinValue until SaveFloatingLauncherLocation stores a real
        /// position.
        /// </summary>
        public int FloatingLauncherX = int.MinValue;
        public int FloatingLauncherY = int.MinValue;

        /// <summary>
        /// Any exception while reading keeps the values parsed so far and still returns the
        /// instance. Unknown keys are ignored, and a repeated key means the last valid line wins.
        /// </summary>
        public static AppSettings Load()
        {
            Directory.CreateDirectory(DataFolder);
            Directory.CreateDirectory(HistoryFolder);
            AppSettings settings = new AppSettings();
            if (!File.Exists(SettingsFile)) return settings;
            try
            {
                foreach (string line in File.ReadAllLines(SettingsFile))
                {
                    int i = line.IndexOf('=');
                    // A result of -1 means the line has no '=', and 0 means the key is empty; both
                    // lines are skipped.
                    if (i < 1) continue;
                    string key = line.Substring(0, i).Trim();
                    // Only the first '=' splits the line, so a value such as a path that contains
                    // '=' stays whole.
                    string value = line.Substring(i + 1).Trim();
                    if (key == "StartWithWindows") settings.StartWithWindows = ParseBool(value, settings.StartWithWindows);
                    else if (key == "ShowTips") settings.ShowTips = ParseBool(value, settings.ShowTips);
                    else if (key == "ShowFloatingLauncher") settings.ShowFloatingLauncher = ParseBool(value, settings.ShowFloatingLauncher);
                    else if (key == "AutoCopy") settings.AutoCopy = ParseBool(value, settings.AutoCopy);
                    else if (key == "SaveFolder" && value.Length > 0) settings.SaveFolder = value;
                    else if (key == "HotKey")
                    {
                        int keyCode;
                        // Any integer is accepted and cast, even one that names no defined key.
                        if (int.TryParse(value, out keyCode)) settings.HotKey = (Keys)keyCode;
                    }
                    else if (key == "HotKeyModifiers")
                    {
                        uint modifiers;
                        if (uint.TryParse(value, out modifiers)) settings.HotKeyModifiers = modifiers;
                    }
                    else if (key == "HistoryLimit")
                    {
                        int limit;
                        // For example, 5 becomes 10, 500 becomes 200 and 75 stays 75.
                        if (int.TryParse(value, out limit)) settings.HistoryLimit = Math.Max(10, Math.Min(200, limit));
                    }
                    else if (key == "FloatingLauncherX")
                    {
                        int x;
                        if (int.TryParse(value, out x)) settings.FloatingLauncherX = x;
                    }
                    else if (key == "FloatingLauncherY")
                    {
                        int y;
                        if (int.TryParse(value, out y)) settings.FloatingLauncherY = y;
                    }
                }
            }
            catch { }
            return settings;
        }

        private static bool ParseBool(string value, bool fallback)
        {
            bool parsed;
            // bool.TryParse ignores case, so it reads the "True"/"False" text that Save writes.
            return bool.TryParse(value, out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Rewrites the whole file in the format Load reads: bools as True/False and the hotkey as
        /// its integer key code. File errors are not caught here and reach the caller.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(DataFolder);
            string[] lines = new string[]
            {
                "StartWithWindows=" + StartWithWindows,
                "ShowTips=" + ShowTips,
                "ShowFloatingLauncher=" + ShowFloatingLauncher,
                "AutoCopy=" + AutoCopy,
                "SaveFolder=" + SaveFolder,
                "HotKey=" + (int)HotKey,
                "HotKeyModifiers=" + HotKeyModifiers,
                "HistoryLimit=" + HistoryLimit,
                "FloatingLauncherX=" + FloatingLauncherX,
                "FloatingLauncherY=" + FloatingLauncherY
            };
            File.WriteAllLines(SettingsFile, lines);
            // The Run entry is refreshed on every save, whether or not StartWithWindows changed.
            UpdateStartup();
        }

        /// <summary>
        /// The command quotes the executable path so that spaces in it survive, and adds --startup.
        /// DeleteValue with false does not throw when the value is absent, and any registry error
        /// is ignored.
        /// </summary>
        private void UpdateStartup()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key == null) return;
                    if (StartWithWindows)
                        key.SetValue("BunnySnap", '"' + Application.ExecutablePath + "\" --startup");
                    else
                        key.DeleteValue("BunnySnap", false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the image as a PNG named after the local time to the millisecond, then trims the
        /// folder and returns the new path.
        /// </summary>
        public string SaveToHistory(Image image)
        {
            Directory.CreateDirectory(HistoryFolder);
            // InvariantCulture keeps the digits in the name the same whatever the user's locale.
            string file = Path.Combine(HistoryFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".png");
            image.Save(file, ImageFormat.Png);
            TrimHistory();
            return file;
        }

        public string SaveToLibrary(Image image)
        {
            // CreateDirectory does nothing when the folder exists, so calling it on every save
            // covers a folder that was deleted or newly chosen.
            Directory.CreateDirectory(SaveFolder);
            // Milliseconds in the name keep two saves within the same second from overwriting each
            // other.
            string file = Path.Combine(SaveFolder, "兔截_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".png");
            image.Save(file, ImageFormat.Png);
            // Unlike history saves, files here are never trimmed.
            return file;
        }

        /// <summary>
        /// The history's PNGs, newest first by creation time, as the trim and the history window
        /// order them.
        /// </summary>
        internal static FileInfo[] HistoryFiles()
        {
            DirectoryInfo directory = new DirectoryInfo(HistoryFolder);
            FileInfo[] files = directory.GetFiles("*.png");
            // Putting b before a in the comparison is what makes the order descending.
            Array.Sort(files, delegate(FileInfo a, FileInfo b) { return b.CreationTimeUtc.CompareTo(a.CreationTimeUtc); });
            return files;
        }

        /// <summary>
        /// Deletes every entry past the first HistoryLimit in the newest-first list. For example, a
        /// limit of 50 with 53 files deletes indices 50 to 52, the three oldest. The first failed
        /// delete ends the loop, and the remaining files wait for the next save.
        /// </summary>
        private void TrimHistory()
        {
            try
            {
                FileInfo[] files = HistoryFiles();
                for (int i = HistoryLimit; i < files.Length; i++) files[i].Delete();
            }
            catch { }
        }

        /// <summary>
        /// Modifier names always come in Ctrl, Shift, Alt, Win order, followed by the key's enum
        /// name. MOD_NOREPEAT is not shown, so the defaults give "Ctrl+Shift+A".
        /// </summary>
        public string HotKeyText
        {
            get
            {
                List<string> parts = new List<string>();
                if ((HotKeyModifiers & NativeMethods.MOD_CONTROL) != 0) parts.Add("Ctrl");
                if ((HotKeyModifiers & NativeMethods.MOD_SHIFT) != 0) parts.Add("Shift");
                if ((HotKeyModifiers & NativeMethods.MOD_ALT) != 0) parts.Add("Alt");
                if ((HotKeyModifiers & NativeMethods.MOD_WIN) != 0) parts.Add("Win");
                parts.Add(HotKey.ToString());
                return string.Join("+", parts.ToArray());
            }
        }
    }

    /// <summary>
    /// Exists only to own a window handle for RegisterHotKey: it is transparent, 1x1, off-screen
    /// and kept out of the taskbar. CreateControl creates the handle without showing the form, so
    /// the handle is ready before the context registers the hotkey.
    /// </summary>
    internal sealed class HotKeyWindow : Form
    {
        private readonly Action callback;

        public HotKeyWindow(Action action)
        {
            callback = action;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Opacity = 0;
            Size = new Size(1, 1);
            Location = new Point(-10000, -10000);
            CreateControl();
        }

        /// <summary>
        /// The hotkey id is not checked, so any WM_HOTKEY sent to this window runs the callback on
        /// the UI thread. The message then still goes to base processing.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_HOTKEY)
                callback();
            base.WndProc(ref m);
        }
    }

    internal enum AnnotationKind
    {
        Rectangle,
        Ellipse,
        Arrow,
        Pen,
        Text,
        Mosaic
    }

    /// <summary>
    /// Start, End and Points are relative to the selection. Rectangle, ellipse and mosaic use the
    /// Start–End box; the arrow runs from Start to End; pen strokes use Points; and text is centred
    /// on Start.
    /// </summary>
    internal sealed class Annotation
    {
        public AnnotationKind Kind;
        public Color Color;
        public float Width = 3f;
        public Point Start;
        public Point End;
        public List<Point> Points = new List<Point>();
        public string Text;
        public float FontSize = 18f;
        public bool FontBold = true;
        public string FontName = "Microsoft YaHei UI";
        public int MosaicSize = 12;
        /// <summary>
        /// The pixelated bitmap is reused until the clipped rectangle or the block size changes.
        /// </summary>
        private Bitmap mosaicCache;
        private Rectangle mosaicCacheBounds;
        private int mosaicCacheSize;

        /// <summary>
        /// Normalises the box whatever the drag direction: Start (50,40) and End (10,20) give
        /// (10,20)-(50,40), 40x20. The box stays in selection coordinates, unlike r in Draw.
        /// </summary>
        public Rectangle Bounds
        {
            get
            {
                return Rectangle.FromLTRB(Math.Min(Start.X, End.X), Math.Min(Start.Y, End.Y),
                    Math.Max(Start.X, End.X), Math.Max(Start.Y, End.Y));
            }
        }

        /// <summary>
        /// source must share the coordinate space of the shifted points, because the mosaic samples
        /// source at exactly those positions.
        /// </summary>
        public void Draw(Graphics g, Bitmap source, Point selectionOrigin)
        {
            Point start = new Point(Start.X + selectionOrigin.X, Start.Y + selectionOrigin.Y);
            Point end = new Point(End.X + selectionOrigin.X, End.Y + selectionOrigin.Y);
            Rectangle r = Rectangle.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
            // The anti-alias mode is left set on the caller's Graphics after drawing.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (Kind == AnnotationKind.Mosaic)
            {
                DrawMosaicCached(g, source, r);
                return;
            }

            using (Pen pen = new Pen(Color, Width))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                if (Kind == AnnotationKind.Rectangle) g.DrawRectangle(pen, r);
                else if (Kind == AnnotationKind.Ellipse) g.DrawEllipse(pen, r);
                else if (Kind == AnnotationKind.Arrow) DrawCleanArrow(g, start, end, Color, Width);
                else if (Kind == AnnotationKind.Pen && Points.Count > 1)
                {
                    Point[] pts = new Point[Points.Count];
                    for (int i = 0; i < Points.Count; i++) pts[i] = new Point(Points[i].X + selectionOrigin.X, Points[i].Y + selectionOrigin.Y);
                    g.DrawLines(pen, pts);
                }
            }
            // Text is filled as an outline path centred on start, with no pen stroke, and empty
            // text draws nothing.
            if (Kind == AnnotationKind.Text && !string.IsNullOrEmpty(Text))
                using (GraphicsPath path = CreateTextOutline(Text, FontName, FontSize, FontBold, start))
                using (SolidBrush brush = new SolidBrush(Color)) g.FillPath(brush, path);
        }

        /// <summary>
        /// Returns the ink bounds of the same outline that Draw fills, not the font's line box.
        /// Because the outline is centred on its origin, only the size matters, and null or empty
        /// text gives SizeF.Empty.
        /// </summary>
        internal static SizeF MeasureTextVisual(string text, string fontName, float fontSize, bool bold)
        {
            if (string.IsNullOrEmpty(text)) return SizeF.Empty;
            using (GraphicsPath path = CreateTextOutline(text, fontName, fontSize, bold, Point.Empty))
                return path.GetBounds().Size;
        }

        /// <summary>
        /// Builds the glyph outlines, then moves them so the centre of their ink bounds lands on
        /// origin. For example, bounds with left 2, top 5, width 40 and height 20 and origin
        /// (100,100) are moved by (78,85), so their centre is (100,100).
        /// </summary>
        private static GraphicsPath CreateTextOutline(string text, string fontName, float fontSize, bool bold, Point origin)
        {
            GraphicsPath path = new GraphicsPath();
            if (string.IsNullOrEmpty(text)) return path;
            // Pixel units make FontSize a pixel em size, which font.Size then passes on to
            // AddString unchanged.
            using (Font font = new Font(fontName, fontSize, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
            using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
                path.AddString(text, font.FontFamily, (int)font.Style, font.Size, PointF.Empty, format);
            }
            RectangleF bounds = path.GetBounds();
            using (Matrix matrix = new Matrix())
            {
                matrix.Translate(origin.X - (bounds.Left + bounds.Width / 2f), origin.Y - (bounds.Top + bounds.Height / 2f));
                path.Transform(matrix);
            }
            return path;
        }

        /// <summary>
        /// Fills a single seven-point polygon: a shaft of half-width shaftHalf, then a head of
        /// half-width headWidth whose base sits headLength back from the tip. u is the unit
        /// direction and n its normal. For width 3 and length 100, shaftHalf is 1.5, headLength is
        /// 12.6 and headWidth is 6.75.
        /// </summary>
        private static void DrawCleanArrow(Graphics graphics, Point start, Point end, Color color, float width)
        {
            float dx = end.X - start.X;
            float dy = end.Y - start.Y;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            // Arrows under 1.5 px draw nothing, which also keeps the division below away from zero
            // length.
            if (length < 1.5f) return;
            float ux = dx / length, uy = dy / length;
            float nx = -uy, ny = ux;
            float shaftHalf = Math.Max(1.25f, width * 0.50f);
            // The cap at 48% of the length leaves short arrows some visible shaft instead of only
            // a head.
            float headLength = Math.Min(Math.Max(11f, width * 4.20f), length * 0.48f);
            float headWidth = Math.Min(Math.Max(5.5f, width * 2.25f), Math.Max(2f, length * 0.32f));
            float baseX = end.X - ux * headLength, baseY = end.Y - uy * headLength;
            PointF[] polygon = new PointF[]
            {
                new PointF(start.X + nx * shaftHalf, start.Y + ny * shaftHalf),
                new PointF(baseX + nx * shaftHalf, baseY + ny * shaftHalf),
                new PointF(baseX + nx * headWidth, baseY + ny * headWidth),
                new PointF(end.X, end.Y),
                new PointF(baseX - nx * headWidth, baseY - ny * headWidth),
                new PointF(baseX - nx * shaftHalf, baseY - ny * shaftHalf),
                new PointF(start.X - nx * shaftHalf, start.Y - ny * shaftHalf)
            };
            using (GraphicsPath arrowPath = new GraphicsPath())
            using (SolidBrush brush = new SolidBrush(color))
            {
                arrowPath.AddPolygon(polygon);
                graphics.FillPath(brush, arrowPath);
                // A tiny rounded tail softens the join while preserving the crisp arrowhead.
                graphics.FillEllipse(brush, start.X - shaftHalf, start.Y - shaftHalf, shaftHalf * 2f, shaftHalf * 2f);
            }
        }

        /// <summary>
        /// Clips the box to the source bitmap and draws nothing when the clipped area is under 2 px
        /// in either direction. The block size is clamped to 3..48, and the bitmap is rebuilt only
        /// when the clipped box or block size changes.
        /// </summary>
        private void DrawMosaicCached(Graphics g, Bitmap source, Rectangle bounds)
        {
            Rectangle safe = Rectangle.Intersect(new Rectangle(Point.Empty, source.Size), bounds);
            if (safe.Width < 2 || safe.Height < 2) return;
            int block = Math.Max(3, Math.Min(48, MosaicSize));
            if (mosaicCache == null || mosaicCacheBounds != safe || mosaicCacheSize != block)
            {
                if (mosaicCache != null) mosaicCache.Dispose();
                mosaicCache = BuildMosaic(source, safe, block);
                mosaicCacheBounds = safe;
                mosaicCacheSize = block;
            }
            g.DrawImageUnscaled(mosaicCache, safe.Location);
        }

        /// <summary>
        /// Shrinks the area to one pixel per block, then enlarges it with nearest-neighbour
        /// sampling so each small pixel becomes a flat square. Integer division means a 100x50 area
        /// with block 12 becomes 8x4, so each cell ends up 12.5 px wide. An area smaller than one
        /// block becomes a single colour.
        /// </summary>
        private static Bitmap BuildMosaic(Bitmap source, Rectangle safe, int blockSize)
        {
            int small_w = Math.Max(1, safe.Width / blockSize), small_h = Math.Max(1, safe.Height / blockSize);
            Bitmap result = new Bitmap(safe.Width, safe.Height);
            using (Bitmap small = new Bitmap(small_w, small_h))
            {
                using (Graphics sg = Graphics.FromImage(small))
                {
                    sg.InterpolationMode = InterpolationMode.Low;
                    sg.DrawImage(source, new Rectangle(0, 0, small_w, small_h), safe, GraphicsUnit.Pixel);
                }
                using (Graphics g = Graphics.FromImage(result))
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    // Half pixel offset keeps the outer cells from being cut to half size at the
                    // edges when enlarging.
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(small, new Rectangle(0, 0, result.Width, result.Height));
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Keeps the message loop running without a main form. Shutdown runs from ExitApplication
    /// through ExitThread to the cleanup in ExitThreadCore.
    /// </summary>
    internal sealed class BunnySnapContext : ApplicationContext
    {
        /// <summary>
        /// The same id is used for every register and unregister call on hotKeyWindow.
        /// </summary>
        private const int HotKeyId = 0xB17;
        public AppSettings Settings { get; private set; }
        private readonly NotifyIcon tray;
        private readonly HotKeyWindow hotKeyWindow;
        /// <summary>
        /// Each time the caller signals this event, RevealFloatingLauncher runs.
        /// </summary>
        private readonly EventWaitHandle activationEvent;
        private readonly RegisteredWaitHandle activationWait;
        private readonly ToolStripMenuItem floatingMenuItem;
        private CaptureOverlayForm captureForm;
        private HistoryForm historyForm;
        private SettingsForm settingsForm;
        private FloatingLauncherForm floatingLauncher;
        /// <summary>
        /// Lets capture hide and restore the open pins and lets exit close them. Each pin removes
        /// itself when it closes.
        /// </summary>
        private readonly List<PinForm> pins = new List<PinForm>();
        /// <summary>
        /// These fields record what is actually registered, which can differ from Settings after a
        /// failed change.
        /// </summary>
        private bool hasRegisteredHotKey;
        private Keys registeredKey;
        private uint registeredModifiers;

        /// <summary>
        /// Order matters here: hotKeyWindow must exist before RefreshHotKey uses its handle. tray
        /// is still null during that first call, so the tray text is set further down. The warning
        /// balloon appears only when the user started the app and registration failed.
        /// </summary>
        public BunnySnapContext(bool startedByUser, EventWaitHandle signal)
        {
            Settings = AppSettings.Load();
            activationEvent = signal;
            hotKeyWindow = new HotKeyWindow(delegate { BeginCapture(); });
            bool registered = RefreshHotKey();
            // With executeOnlyOnce set to false, every signal fires again. The callback runs on a
            // pool thread, so BeginInvoke on the UI-thread window moves the work back to the UI
            // thread.
            activationWait = ThreadPool.RegisterWaitForSingleObject(activationEvent, delegate
            {
                hotKeyWindow.BeginInvoke(new Action(RevealFloatingLauncher));
            }, null, Timeout.Infinite, false);

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Font = new Font("Microsoft YaHei UI", 9f);
            // RefreshHotKey updates this entry as Items[0], so it has to stay the first menu item.
            menu.Items.Add("开始截图    " + Settings.HotKeyText, null, delegate { BeginCapture(); });
            menu.Items.Add("历史记录", null, delegate { ShowHistory(); });
            floatingMenuItem = new ToolStripMenuItem();
            // Toggles against the stored flag and saves the change.
            floatingMenuItem.Click += delegate { SetFloatingLauncherVisible(!Settings.ShowFloatingLauncher, true); };
            menu.Items.Add(floatingMenuItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("设置", null, delegate { ShowSettings(); });
            menu.Items.Add("关于兔截", null, delegate { ShowAbout(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, delegate { ExitApplication(); });

            tray = new NotifyIcon();
            tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            tray.Text = "兔截 BunnySnap · " + Settings.HotKeyText;
            tray.ContextMenuStrip = menu;
            tray.Visible = true;
            tray.DoubleClick += delegate { BeginCapture(); };
            floatingLauncher = new FloatingLauncherForm(this);
            UpdateFloatingMenuText();
            if (Settings.ShowFloatingLauncher) floatingLauncher.Show();

            if (startedByUser && !registered)
            {
                tray.BalloonTipTitle = "快捷键不可用";
                tray.BalloonTipText = Settings.HotKeyText + " 已被其他程序占用，可单击桌面悬浮兔截图，或在设置中更换。";
                tray.BalloonTipIcon = ToolTipIcon.Warning;
                tray.ShowBalloonTip(3500);
            }
        }

        /// <summary>
        /// Frees the current combination, then tries the one in Settings. Unregistering first lets
        /// an unchanged combination register again. If that fails, it restores the old one: with
        /// Ctrl+Shift+A active and Ctrl+Alt+S taken elsewhere, the result is false and Ctrl+Shift+A
        /// is registered again. Settings is not rolled back.
        /// </summary>
        public bool RefreshHotKey()
        {
            bool previousRegistered = hasRegisteredHotKey;
            Keys previousKey = registeredKey;
            uint previousModifiers = registeredModifiers;
            if (previousRegistered) NativeMethods.UnregisterHotKey(hotKeyWindow.Handle, HotKeyId);
            bool registered = NativeMethods.RegisterHotKey(
                hotKeyWindow.Handle, HotKeyId, Settings.HotKeyModifiers, Settings.HotKey);
            if (registered)
            {
                hasRegisteredHotKey = true;
                registeredKey = Settings.HotKey;
                registeredModifiers = Settings.HotKeyModifiers;
                // tray is null during the constructor's first call.
                if (tray != null)
                {
                    tray.Text = "兔截 BunnySnap · " + Settings.HotKeyText;
                    tray.ContextMenuStrip.Items[0].Text = "开始截图    " + Settings.HotKeyText;
                }
                return true;
            }
            hasRegisteredHotKey = false;
            // If restoring the old combination also fails, no hotkey stays active and
            // hasRegisteredHotKey remains false.
            if (previousRegistered &&
                NativeMethods.RegisterHotKey(hotKeyWindow.Handle, HotKeyId, previousModifiers, previousKey))
            {
                hasRegisteredHotKey = true;
                registeredKey = previousKey;
                registeredModifiers = previousModifiers;
            }
            return false;
        }

        /// <summary>
        /// A second call while the overlay is open just activates it. The launcher and the pins are
        /// hidden before the overlay is built, and both close and failure undo this the same way.
        /// </summary>
        public void BeginCapture()
        {
            if (captureForm != null && !captureForm.IsDisposed)
            {
                captureForm.Activate();
                return;
            }
            bool restoreFloatingLauncher = floatingLauncher != null && !floatingLauncher.IsDisposed && floatingLauncher.Visible;
            if (restoreFloatingLauncher)
            {
                floatingLauncher.Hide();
                NativeMethods.FlushDesktopComposition();
            }
            foreach (PinForm pin in pins) if (!pin.IsDisposed) pin.Hide();
            try
            {
                captureForm = new CaptureOverlayForm(this);
                captureForm.FormClosed += delegate
                {
                    captureForm = null;
                    foreach (PinForm pin in pins) if (!pin.IsDisposed) pin.Show();
                    // The setting is checked again because the user may have turned the launcher
                    // off while capturing.
                    if (restoreFloatingLauncher && Settings.ShowFloatingLauncher) ShowFloatingLauncherWindow();
                };
                captureForm.Show();
            }
            catch (Exception ex)
            {
                foreach (PinForm pin in pins) if (!pin.IsDisposed) pin.Show();
                if (restoreFloatingLauncher && Settings.ShowFloatingLauncher) ShowFloatingLauncherWindow();
                MessageBox.Show("无法开始截图：" + ex.Message, "兔截", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs on the UI thread for each activation signal; an open capture overlay is brought
        /// forward instead of the launcher.
        /// </summary>
        private void RevealFloatingLauncher()
        {
            if (captureForm != null && !captureForm.IsDisposed) captureForm.Activate();
            else SetFloatingLauncherVisible(true, true);
        }

        private void ShowFloatingLauncherWindow()
        {
            // A launcher that was closed and disposed is rebuilt here rather than shown.
            if (floatingLauncher == null || floatingLauncher.IsDisposed)
                floatingLauncher = new FloatingLauncherForm(this);
            floatingLauncher.EnsureVisibleLocation();
            if (!floatingLauncher.Visible) floatingLauncher.Show();
            floatingLauncher.RefreshLauncher();
            floatingLauncher.BringToFront();
        }

        private void UpdateFloatingMenuText()
        {
            if (floatingMenuItem != null)
                floatingMenuItem.Text = Settings.ShowFloatingLauncher ? "隐藏悬浮兔" : "显示悬浮兔";
        }

        /// <summary>
        /// The flag is set first so that ShowFloatingLauncherWindow and the menu text both see the
        /// new value. ApplyFloatingLauncherSetting passes false to reapply the current flag without
        /// writing the file.
        /// </summary>
        public void SetFloatingLauncherVisible(bool visible, bool saveSetting)
        {
            Settings.ShowFloatingLauncher = visible;
            if (visible) ShowFloatingLauncherWindow();
            else if (floatingLauncher != null && !floatingLauncher.IsDisposed) floatingLauncher.Hide();
            UpdateFloatingMenuText();
            if (saveSetting) Settings.Save();
        }

        public void ApplyFloatingLauncherSetting()
        {
            SetFloatingLauncherVisible(Settings.ShowFloatingLauncher, false);
        }

        public void SaveFloatingLauncherLocation(Point location)
        {
            Settings.FloatingLauncherX = location.X;
            Settings.FloatingLauncherY = location.Y;
            // Every call rewrites the settings file and refreshes the Run entry.
            Settings.Save();
        }

        /// <summary>
        /// The pin joins the list before it is shown, so a capture started right after still hides
        /// it.
        /// </summary>
        public void OpenPin(Bitmap bitmap, Point preferredLocation)
        {
            PinForm pin = new PinForm(this, bitmap, preferredLocation);
            pins.Add(pin);
            pin.FormClosed += delegate { pins.Remove(pin); };
            pin.Show();
            pin.Activate();
        }

        public void ShowHistory()
        {
            // Keeps one window; FormClosed clears the field so the next call builds a new one, and
            // Normal restores a minimised window.
            if (historyForm == null || historyForm.IsDisposed)
            {
                historyForm = new HistoryForm(this);
                historyForm.FormClosed += delegate { historyForm = null; };
            }
            historyForm.Show();
            historyForm.WindowState = FormWindowState.Normal;
            historyForm.Activate();
        }

        public void ShowSettings()
        {
            // Reuses the open settings window when one exists.
            if (settingsForm == null || settingsForm.IsDisposed)
            {
                settingsForm = new SettingsForm(this);
                settingsForm.FormClosed += delegate { settingsForm = null; };
            }
            settingsForm.Show();
            settingsForm.Activate();
        }

        private void ShowAbout()
        {
            MessageBox.Show(
                "兔截 BunnySnap 1.22\n\n为设计、绘画与开发工作打造的精致截图与贴屏工具。\n\n桌面悬浮兔：单击截图、拖动移动、右键隐藏\n快捷键：" +
                Settings.HotKeyText +
                "\n圆角预设：1 / 2 / 3\n提取文字：O\n贴图翻转：H / V\n贴图缩放：滚轮或 + / -\n任意旋转：点击 > 图标后拖动图片右下角",
                "关于兔截", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Does nothing when ShowTips is off. The constructor's hotkey warning sets the balloon
        /// directly and so does not check this flag.
        /// </summary>
        public void ShowTrayMessage(string title, string message, ToolTipIcon icon)
        {
            if (tray == null || !Settings.ShowTips) return;
            tray.BalloonTipTitle = title;
            tray.BalloonTipText = message;
            tray.BalloonTipIcon = icon;
            tray.ShowBalloonTip(1800);
        }

        private void ExitApplication()
        {
            if (captureForm != null && !captureForm.IsDisposed) captureForm.Close();
            if (floatingLauncher != null && !floatingLauncher.IsDisposed) floatingLauncher.Close();
            // Loops over a copy, because each pin's FormClosed handler removes it from pins during
            // the loop.
            foreach (PinForm pin in pins.ToArray()) if (!pin.IsDisposed) pin.Close();
            // Hiding the icon before ExitThread takes it out of the tray straight away.
            tray.Visible = false;
            ExitThread();
        }

        protected override void ExitThreadCore()
        {
            // Unregisters only when a combination is held, and stops the wait so later signals no
            // longer post to the disposed window.
            if (hasRegisteredHotKey) NativeMethods.UnregisterHotKey(hotKeyWindow.Handle, HotKeyId);
            if (activationWait != null) activationWait.Unregister(null);
            hotKeyWindow.Dispose();
            if (floatingLauncher != null && !floatingLauncher.IsDisposed) floatingLauncher.Dispose();
            tray.Dispose();
            base.ExitThreadCore();
        }
    }
}
