/*
 * Drives the BunnySnap tray context through reflection, the way a user would. Each test starts
 * from a deleted data folder and a fresh context. It then calls the protected mouse and key
 * handlers of the overlay, pin, launcher and settings windows, and checks what lands in the
 * settings file, the history and save folders, the registry, the clipboard and the open forms. The
 * private fields and methods are reached by name through Call and Field, so renaming them in the
 * app breaks these tests. Tests run one at a time because they share the data folder, the
 * clipboard, the global hotkey and the Run key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BunnySnap.Tests
{
    // Starts the context as Program does, on empty data, and hands its windows a user's input.
    public sealed class Tests : IDisposable
    {
        private static readonly string Ini = Path.Combine(AppSettings.DataFolder, "settings.ini");
        private static readonly string Saved = Path.Combine(AppSettings.DataFolder, "Saved");
        private static readonly Rectangle Selection = new Rectangle(10, 10, 50, 30);
        /// <summary>
        /// Auto-reset handle passed to the context; setting it once acts as a second program start
        /// asking the running copy to show itself.
        /// </summary>
        private readonly EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.AutoReset);
        private BunnySnapContext context;

        public Tests()
        {
            // xUnit builds a new instance per test, so every test begins without settings, history
            // or saved images.
            if (Directory.Exists(AppSettings.DataFolder)) Directory.Delete(AppSettings.DataFolder, true);
            Restart();
        }

        private void Restart()
        {
            // Exits the old context first so its hotkey and windows are released before the new
            // one starts; the first test checks the disposal.
            if (context != null) Call(context, "ExitApplication");
            context = new BunnySnapContext(true, signal);
            // Keeps library saves inside the data folder, so the constructor's delete also clears
            // them.
            context.Settings.SaveFolder = Saved;
        }

        public void Dispose()
        {
            Call(context, "ExitApplication");
            // Closes forms still open, such as windows left behind when an assertion fails
            // partway.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Close();
        }

        private static void Call(object target, string method, params object[] args)
        {
            // Throws a NullReferenceException when no non-public instance method has that name.
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        private List<PinForm> Pins
        {
            get { return Field<List<PinForm>>(context, "pins"); }
        }

        private CaptureOverlayForm Overlay
        {
            get { return Field<CaptureOverlayForm>(context, "captureForm"); }
        }

        private FloatingLauncherForm Launcher
        {
            get { return Field<FloatingLauncherForm>(context, "floatingLauncher"); }
        }

        private static void Mouse(Control control, string action, MouseButtons button, int x, int y)
        {
            // One click with a wheel delta of 120, a single standard notch; the pin test relies on
            // one notch being one zoom step.
            Call(control, "OnMouse" + action, new MouseEventArgs(button, 1, x, y, 120));
        }

        private static void Drag(Control control, int x1, int y1, int x2, int y2)
        {
            Mouse(control, "Down", MouseButtons.Left, x1, y1);
            // A single move straight to the end point, so handlers see one jump rather than a
            // path.
            Mouse(control, "Move", MouseButtons.Left, x2, y2);
            Mouse(control, "Up", MouseButtons.Left, x2, y2);
        }

        private static void Key(Control control, params Keys[] keys)
        {
            foreach (Keys key in keys) Call(control, "OnKeyDown", new KeyEventArgs(key));
        }

        private static void Click(ToolStrip strip, string text)
        {
            // Prefix match lets item text that carries a suffix still match; First throws if no
            // item matches.
            strip.Items.Cast<ToolStripItem>().First(delegate(ToolStripItem item) { return item.Text.StartsWith(text); }).PerformClick();
        }

        private static void Pump(int milliseconds, Func<bool> done)
        {
            // With a done test that always returns false, this simply keeps messages flowing for
            // the whole period, letting windows paint.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done() && DateTime.Now < end) Application.DoEvents();
        }

        // Runs the action, closing and counting each modal dialog that it opens.
        private static int Dialogs(Action action)
        {
            int count = 0;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                // A Forms timer ticks from the message loop, and a modal dialog runs its own loop,
                // so the tick still fires while ShowDialog blocks the action and closes the dialog
                // to let it return.
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(delegate(Form f) { return f.Modal; }).ToArray())
                    {
                        form.Close();
                        count++;
                    }
                };
                timer.Start();
                action();
            }
            return count;
        }

        // Captures the selection over a window of the colour, hands the overlay the keys and reads the newest capture.
        private Bitmap Capture(Color color, Rectangle selection, Action<CaptureOverlayForm> act)
        {
            using (Form window = new Form())
            {
                window.FormBorderStyle = FormBorderStyle.None;
                window.StartPosition = FormStartPosition.Manual;
                // Placed at the screen origin so overlay coordinates equal window pixels, and the
                // selection covers known colour.
                window.Bounds = new Rectangle(0, 0, 600, 200);
                window.BackColor = color;
                // Large label text gives the text-extraction test something to recognise.
                window.Controls.Add(new Label());
                window.Controls[0].Text = "BUNNY 2026";
                window.Controls[0].Font = new Font(FontFamily.GenericSansSerif, 48f);
                window.Controls[0].Bounds = new Rectangle(0, 80, 600, 120);
                window.Show();
                // Waits the full half second so the window is drawn before the screen is grabbed.
                Pump(500, delegate { return false; });
                context.BeginCapture();
                Drag(Overlay, selection.Left, selection.Top, selection.Right, selection.Bottom);
                act(Overlay);
            }
            string[] history = Directory.GetFiles(AppSettings.HistoryFolder);
            // Null means nothing reached the history; callers delete the previous file first so at
            // most one capture is present, and they dispose the bitmap.
            return history.Length == 0 ? null : new Bitmap(history[0]);
        }

        [Fact]
        public void StartRegistersTheHotKeyShowsTheLauncherAndExitClosesPins()
        {
            // The refused registration shows the running context already holds Ctrl+Shift+A.
            Assert.False(NativeMethods.RegisterHotKey((IntPtr)1, 1, NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT, Keys.A));
            Assert.True(Launcher.Visible);
            context.OpenPin(new Bitmap(20, 20), Point.Empty);
            PinForm pin = Pins[0];
            FloatingLauncherForm launcher = Launcher;
            // Restart exits the context, which must dispose both its pins and its launcher.
            Restart();
            Assert.True(pin.IsDisposed && launcher.IsDisposed);
        }

        [Fact]
        public void SecondStartAndHotKeyReachTheRunningCopy()
        {
            context.SetFloatingLauncherVisible(false, false);
            // Simulates a second launch; the pump waits up to five seconds for the running copy to
            // show the launcher again.
            signal.Set();
            Pump(5000, delegate { return Launcher.Visible; });
            Assert.True(Launcher.Visible);
            Form window = Field<Form>(context, "hotKeyWindow");
            // A WM_HOTKEY message sent straight to the hidden hotkey window must start a capture
            // overlay.
            Call(window, "WndProc", Message.Create(window.Handle, NativeMethods.WM_HOTKEY, IntPtr.Zero, IntPtr.Zero));
            Assert.NotNull(Overlay);
        }

        [Fact]
        public void LauncherCapturesHidesAndKeepsItsPlace()
        {
            // Left button up on the launcher starts a capture; Escape then closes the overlay
            // before the right click hides the launcher.
            Mouse(Launcher, "Up", MouseButtons.Left, 5, 5);
            Key(Overlay, Keys.Escape);
            Mouse(Launcher, "Up", MouseButtons.Right, 5, 5);
            Assert.False(Launcher.Visible);
            // Hiding is written to the settings file at once.
            Assert.Contains("ShowFloatingLauncher=False", File.ReadAllLines(Ini));
            context.SetFloatingLauncherVisible(true, false);
            // Dragging by (-100, -50) moves the launcher; the restart checks the new place was
            // stored and restored.
            Drag(Launcher, 5, 5, -95, -45);
            Point moved = Launcher.Location;
            Restart();
            Assert.Equal(moved, Launcher.Location);
        }

        [Fact]
        public void SettingsFileClampsSkipsAndWritesTheRunKey()
        {
            // A line without '=', an empty key and an unknown key are skipped; AutoCopy keeps its
            // default. 81 is the Keys value of Q, and 5000 is held to 200.
            File.WriteAllLines(Ini, new[] { "AutoCopy", "=x", "Unknown=1", "HotKey=81", "HistoryLimit=5000" });
            AppSettings settings = AppSettings.Load();
            Assert.Equal(new object[] { true, Keys.Q, 200 }, new object[] { settings.AutoCopy, settings.HotKey, settings.HistoryLimit });
            settings.HistoryLimit = 3;
            settings.StartWithWindows = true;
            const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Creates the Run key beforehand so OpenSubKey below cannot return null.
            Registry.CurrentUser.CreateSubKey(Run).Dispose();
            settings.Save();
            // A limit of 3 is saved and read back raised to 10, the lower bound.
            Assert.Equal(10, AppSettings.Load().HistoryLimit);
            // Startup registration stores a command ending in the startup switch; turning it off
            // removes the value.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Run)) Assert.EndsWith("--startup", (string)run.GetValue("BunnySnap"));
            settings.StartWithWindows = false;
            settings.Save();
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Run)) Assert.Null(run.GetValue("BunnySnap"));
        }

        // Opens the settings window with the key and Ctrl+Alt chosen, applies the change and counts the messages.
        private int Settings(Keys key, string folder)
        {
            context.ShowSettings();
            SettingsForm form = Field<SettingsForm>(context, "settingsForm");
            Field<ComboBox>(form, "keyBox").SelectedItem = key;
            // Unchecks modifier 1 and checks modifier 2, leaving the Ctrl+Alt combination the tray
            // text later shows.
            Field<CheckBox[]>(form, "modifiers")[1].Checked = false;
            Field<CheckBox[]>(form, "modifiers")[2].Checked = true;
            Field<NumericUpDown>(form, "limitBox").Value = 77;
            // Option 2 drives the floating launcher, which the next test expects hidden after
            // applying.
            Field<CheckBox[]>(form, "options")[2].Checked = false;
            Field<TextBox>(form, "folderBox").Text = folder;
            // Returns how many message boxes the accept button raised.
            return Dialogs(((Button)form.AcceptButton).PerformClick);
        }

        [Fact]
        public void SettingsStoreValuesKeepATakenHotKeyAndRefuseAnEmptyFolder()
        {
            // Another registration takes Ctrl+Alt+Q, so applying it must raise one message and
            // keep the stored hotkey at A.
            NativeMethods.RegisterHotKey((IntPtr)1, 1, NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, Keys.Q);
            Assert.Equal(1, Settings(Keys.Q, Saved));
            NativeMethods.UnregisterHotKey((IntPtr)1, 1);
            Assert.Equal(Keys.A, AppSettings.Load().HotKey);
            // Once the key is free, the same change applies silently and the new values read back
            // from the file.
            Assert.Equal(0, Settings(Keys.Q, Saved));
            Assert.Equal(new object[] { Keys.Q, 77, false }, new object[] { AppSettings.Load().HotKey, AppSettings.Load().HistoryLimit, Launcher.Visible });
            Assert.Equal("开始截图    Ctrl+Alt+Q", Field<NotifyIcon>(context, "tray").ContextMenuStrip.Items[0].Text);
            File.Delete(Ini);
            // An empty save folder is refused with a message, and nothing is written to the
            // deleted file.
            Assert.Equal(1, Settings(Keys.B, ""));
            Assert.False(File.Exists(Ini));
        }

        [Fact]
        public void EnterSavesAndCopiesOnlyWithASelectionAndAutoCopy()
        {
            Clipboard.Clear();
            context.Settings.AutoCopy = false;
            // Enter with no selection saves nothing; Escape then ends the capture.
            Assert.Null(Capture(Color.Lime, Rectangle.Empty, delegate(CaptureOverlayForm overlay) { Key(overlay, Keys.Enter, Keys.Escape); }));
            Assert.Null(Capture(Color.Lime, Selection, delegate(CaptureOverlayForm overlay) { Key(overlay, Keys.Escape); }));
            // Enter with a selection saves to history but, with AutoCopy off, leaves the clipboard
            // empty.
            Capture(Color.Lime, Selection, delegate(CaptureOverlayForm overlay) { Key(overlay, Keys.Enter); }).Dispose();
            Assert.False(Clipboard.ContainsImage());
            context.Settings.AutoCopy = true;
            // Removes the first capture so Capture reads the new one.
            File.Delete(Directory.GetFiles(AppSettings.HistoryFolder)[0]);
            using (Bitmap saved = Capture(Color.Lime, Selection, delegate(CaptureOverlayForm overlay) { Key(overlay, Keys.Enter); }))
                Assert.Equal(new object[] { Selection.Size, Color.Lime.ToArgb() }, new object[] { saved.Size, saved.GetPixel(25, 15).ToArgb() });
            Assert.True(Clipboard.ContainsImage());
        }

        [Fact]
        public void PinOpensAtTheSelectionAndSavesWhatItShows()
        {
            // The toolbar's pin item opens a pin where the selection was on screen.
            Capture(Color.Lime, Selection, delegate(CaptureOverlayForm overlay) { Click(Field<ToolStrip>(overlay, "toolStrip"), "贴图"); }).Dispose();
            PinForm pin = Assert.Single(Pins);
            Assert.Equal(Selection, pin.Bounds);
            // The pin's context menu save writes into the save folder what the pin shows.
            Click(pin.ContextMenuStrip, "保存");
            using (Bitmap saved = new Bitmap(Directory.GetFiles(Saved)[0])) Assert.Equal(Color.Lime.ToArgb(), saved.GetPixel(5, 5).ToArgb());
            // Escape closes the pin and removes it from the context's list.
            Key(pin, Keys.Escape);
            Assert.Empty(Pins);
        }

        [Fact]
        public void RectangleToolAndCornerPresetShapeTheOutput()
        {
            using (Bitmap saved = Capture(Color.Lime, Selection, delegate(CaptureOverlayForm overlay)
            {
                Click(Field<ToolStrip>(overlay, "toolStrip"), "矩形");
                // Overlay coordinates; relative to the selection at (10, 10) the rectangle spans
                // (10, 10) to (40, 25).
                Drag(overlay, 20, 20, 50, 35);
                // D2 picks a corner preset before Enter saves.
                Key(overlay, Keys.D2, Keys.Enter);
            }))
            {
                // (10, 17) lies on the red left edge, (25, 17) inside the unfilled rectangle, and
                // (0, 0) in a corner made transparent.
                Assert.Equal(Color.Red.ToArgb(), saved.GetPixel(10, 17).ToArgb());
                Assert.Equal(Color.Lime.ToArgb(), saved.GetPixel(25, 17).ToArgb());
                Assert.Equal(0, saved.GetPixel(0, 0).A);
            }
            File.Delete(Directory.GetFiles(AppSettings.HistoryFolder)[0]);
            // Pressing D2 twice leaves the corner opaque again.
            using (Bitmap square = Capture(Color.Lime, Selection, delegate(CaptureOverlayForm overlay) { Key(overlay, Keys.D2, Keys.D2, Keys.Enter); }))
                Assert.Equal(255, square.GetPixel(0, 0).A);
        }

        [Fact]
        public void ExtractTextCopiesTheRecognisedText()
        {
            Capture(Color.White, new Rectangle(0, 0, 600, 200), delegate(CaptureOverlayForm overlay)
            {
                // Text extraction raises exactly one modal dialog and leaves the overlay open.
                Assert.Equal(1, Dialogs(delegate { Key(overlay, Keys.O); }));
                Assert.False(overlay.IsDisposed);
            });
            Assert.Contains("BUNNY 2026", Clipboard.GetText());
        }

        private static Bitmap Draw(AnnotationKind kind, int x1, int y1, int x2, int y2)
        {
            Annotation annotation = new Annotation();
            annotation.Kind = kind;
            annotation.Start = new Point(x1, y1);
            annotation.End = new Point(x2, y2);
            annotation.Text = "H";
            annotation.MosaicSize = 100;
            Bitmap source = new Bitmap(96, 96);
            // Red is 2x and green 2y, so every column and row differs and mosaic cells show as
            // uniform blocks.
            for (int x = 0; x < 96; x++)
                for (int y = 0; y < 96; y++) source.SetPixel(x, y, Color.FromArgb(x * 2, y * 2, 0));
            Bitmap target = new Bitmap(96, 96);
            using (Graphics g = Graphics.FromImage(target)) annotation.Draw(g, source, Point.Empty);
            return target;
        }

        [Fact]
        public void MosaicArrowAndTextFollowTheirRules()
        {
            // A block size of 100 is held to 48, so 96 px make two by two uniform cells.
            Bitmap mosaic = Draw(AnnotationKind.Mosaic, 0, 0, 96, 96);
            Assert.Equal(mosaic.GetPixel(0, 0), mosaic.GetPixel(47, 47));
            Assert.NotEqual(mosaic.GetPixel(0, 0), mosaic.GetPixel(48, 0));
            // A mosaic one pixel wide and an arrow one pixel long draw nothing.
            Assert.Equal(0, Draw(AnnotationKind.Mosaic, 10, 10, 11, 60).GetPixel(10, 30).A);
            Assert.Equal(0, Draw(AnnotationKind.Arrow, 10, 10, 11, 10).GetPixel(10, 10).A);
            Bitmap text = Draw(AnnotationKind.Text, 50, 50, 50, 50);
            Rectangle ink = new Rectangle(50, 50, 1, 1);
            // Grows a box from the centre pixel over every pixel more than half opaque.
            for (int x = 0; x < 96; x++)
                for (int y = 0; y < 96; y++)
                    if (text.GetPixel(x, y).A > 128) ink = Rectangle.Union(ink, new Rectangle(x, y, 1, 1));
            // Centred on (50, 50): Right and Bottom lie one past the ink.
            Assert.Equal(new[] { 101, 101 }, new[] { ink.Left + ink.Right, ink.Top + ink.Bottom });
        }

        [Fact]
        public void PinFlipsZoomsAndRotates()
        {
            // Red in the top-left corner, white elsewhere.
            Bitmap image = new Bitmap(40, 20);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Red, 0, 0, 10, 10);
            }
            context.OpenPin(image, new Point(300, 200));
            PinForm pin = Pins[0];
            Key(pin, Keys.H);
            // H mirrors left to right, moving the red corner from (5, 5) to (35, 5); V then
            // mirrors top to bottom.
            Assert.Equal(Color.Red.ToArgb(), Field<Bitmap>(pin, "shown").GetPixel(35, 5).ToArgb());
            Key(pin, Keys.V);
            Assert.Equal(Color.Red.ToArgb(), Field<Bitmap>(pin, "shown").GetPixel(35, 15).ToArgb());
            Mouse(pin, "Wheel", MouseButtons.None, 0, 0);
            // One wheel notch scales 40 by 20 by a tenth to 44 by 22; OemMinus steps back to the
            // original size.
            Assert.Equal(new Size(44, 22), pin.ClientSize);
            Key(pin, Keys.OemMinus);
            Mouse(pin, "Down", MouseButtons.Left, 32, 8);
            // Turns the bottom-right corner by 90 degrees about the centre (320, 210).
            Mouse(pin, "Down", MouseButtons.Left, 39, 19);
            Mouse(pin, "Move", MouseButtons.Left, 11, 29);
            Mouse(pin, "Up", MouseButtons.Left, 11, 29);
            // A quarter turn swaps the width and height.
            Assert.Equal(new Size(20, 40), pin.ClientSize);
            Key(pin, Enumerable.Repeat(Keys.OemMinus, 100).ToArray());
            // From 20 by 40, a hundred steps each way stop at one tenth and at eight times, so the
            // scale stays between those bounds.
            Assert.Equal(new Size(2, 4), pin.ClientSize);
            Key(pin, Enumerable.Repeat(Keys.Oemplus, 100).ToArray());
            Assert.Equal(new Size(160, 320), pin.ClientSize);
        }

        [Fact]
        public void HistoryListsNewestFirstPinsAndTrims()
        {
            string third = null;
            for (int i = 1; i <= 15; i++)
            {
                // Before the fourth save the history lists three images newest first; pinning the
                // top entry gives the 3 px wide image.
                if (i == 4)
                {
                    context.ShowHistory();
                    ListView list = Field<ListView>(Field<HistoryForm>(context, "historyForm"), "list");
                    Assert.Equal(3, list.Items.Count);
                    list.Items[0].Selected = true;
                    Click(list.ContextMenuStrip, "贴图");
                    Assert.Equal(new Size(3, 10), Pins[0].ClientSize);
                    // Lowering the limit to 10 makes later saves trim the oldest files, so after
                    // fifteen saves the third is gone.
                    context.Settings.HistoryLimit = 10;
                }
                string saved = context.Settings.SaveToHistory(new Bitmap(i, 10));
                if (i == 3) third = saved;
                // A short sleep keeps the save times of successive images apart.
                Thread.Sleep(5);
            }
            Assert.Equal(10, Directory.GetFiles(AppSettings.HistoryFolder).Length);
            Assert.DoesNotContain(third, Directory.GetFiles(AppSettings.HistoryFolder));
        }

        [Fact]
        public void TwoQuickLibrarySavesKeepBothImages()
        {
            string first = context.Settings.SaveToLibrary(new Bitmap(3, 3));
            Thread.Sleep(2);
            context.Settings.SaveToLibrary(new Bitmap(4, 4));
            // Two saves 2 ms apart produce two files, and the first still holds its own 3 px
            // image.
            Assert.Equal(2, Directory.GetFiles(Saved).Length);
            using (Bitmap image = new Bitmap(first)) Assert.Equal(3, image.Width);
        }
    }
}
