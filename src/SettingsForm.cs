using System.Drawing;
using System.Windows.Forms;

namespace BunnySnap
{
    internal sealed class SettingsForm : Form
    {
        private static readonly string[] OptionNames = { "开机启动", "显示提示", "显示悬浮兔", "自动复制到剪贴板" };
        private static readonly string[] ModifierNames = { "Ctrl", "Shift", "Alt", "Win" };
        private static readonly uint[] ModifierValues =
        {
            NativeMethods.MOD_CONTROL, NativeMethods.MOD_SHIFT, NativeMethods.MOD_ALT, NativeMethods.MOD_WIN
        };
        private readonly BunnySnapContext context;
        private readonly CheckBox[] options = new CheckBox[OptionNames.Length];
        private readonly CheckBox[] modifiers = new CheckBox[ModifierNames.Length];
        private readonly TextBox folderBox = new TextBox();
        private readonly ComboBox keyBox = new ComboBox();
        private readonly NumericUpDown limitBox = new NumericUpDown();

        public SettingsForm(BunnySnapContext owner)
        {
            context = owner;
            AppSettings settings = owner.Settings;
            Text = "兔截 · 设置";
            Font = new Font("Microsoft YaHei UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.FlowDirection = FlowDirection.TopDown;
            panel.AutoSize = true;
            panel.Padding = new Padding(12);

            bool[] values = { settings.StartWithWindows, settings.ShowTips, settings.ShowFloatingLauncher, settings.AutoCopy };
            for (int i = 0; i < options.Length; i++)
            {
                options[i] = NewCheckBox(OptionNames[i], values[i]);
                panel.Controls.Add(options[i]);
            }

            folderBox.Text = settings.SaveFolder;
            folderBox.Width = 300;
            Button browse = new Button();
            browse.Text = "浏览";
            // Buttons are sized to their text, which Mono does not draw at all where it does not fit.
            browse.AutoSize = true;
            browse.Click += delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.SelectedPath = folderBox.Text;
                    if (dialog.ShowDialog(this) == DialogResult.OK) folderBox.Text = dialog.SelectedPath;
                }
            };
            panel.Controls.Add(Row(NewLabel("保存文件夹"), folderBox, browse));

            keyBox.DropDownStyle = ComboBoxStyle.DropDownList;
            keyBox.Width = 80;
            for (Keys key = Keys.A; key <= Keys.Z; key++) keyBox.Items.Add(key);
            for (Keys key = Keys.F1; key <= Keys.F12; key++) keyBox.Items.Add(key);
            if (!keyBox.Items.Contains(settings.HotKey)) keyBox.Items.Add(settings.HotKey);
            keyBox.SelectedItem = settings.HotKey;
            FlowLayoutPanel hotKeyRow = Row(NewLabel("截图快捷键"));
            for (int i = 0; i < modifiers.Length; i++)
            {
                modifiers[i] = NewCheckBox(ModifierNames[i], (settings.HotKeyModifiers & ModifierValues[i]) != 0);
                hotKeyRow.Controls.Add(modifiers[i]);
            }
            hotKeyRow.Controls.Add(keyBox);
            panel.Controls.Add(hotKeyRow);

            limitBox.Minimum = 10;
            limitBox.Maximum = 200;
            limitBox.Value = settings.HistoryLimit;
            panel.Controls.Add(Row(NewLabel("历史记录保留张数"), limitBox));

            Button ok = new Button();
            ok.Text = "确定";
            ok.AutoSize = true;
            ok.Click += delegate { Apply(); };
            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.AutoSize = true;
            cancel.Click += delegate { Close(); };
            AcceptButton = ok;
            CancelButton = cancel;
            panel.Controls.Add(Row(ok, cancel));
            Controls.Add(panel);
        }

        private static Label NewLabel(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Margin = new Padding(3, 7, 3, 3);
            return label;
        }

        private static CheckBox NewCheckBox(string text, bool isChecked)
        {
            CheckBox box = new CheckBox();
            box.Text = text;
            box.Checked = isChecked;
            box.AutoSize = true;
            return box;
        }

        private static FlowLayoutPanel Row(params Control[] controls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.AutoSize = true;
            row.WrapContents = false;
            row.Controls.AddRange(controls);
            return row;
        }

        private void Apply()
        {
            if (folderBox.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "请选择保存文件夹。", "兔截", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            AppSettings settings = context.Settings;
            Keys oldKey = settings.HotKey;
            uint oldModifiers = settings.HotKeyModifiers;
            settings.StartWithWindows = options[0].Checked;
            settings.ShowTips = options[1].Checked;
            settings.ShowFloatingLauncher = options[2].Checked;
            settings.AutoCopy = options[3].Checked;
            settings.SaveFolder = folderBox.Text.Trim();
            settings.HotKey = (Keys)keyBox.SelectedItem;
            settings.HotKeyModifiers = oldModifiers & NativeMethods.MOD_NOREPEAT;
            for (int i = 0; i < modifiers.Length; i++)
                if (modifiers[i].Checked) settings.HotKeyModifiers |= ModifierValues[i];
            settings.HistoryLimit = (int)limitBox.Value;
            if (!context.RefreshHotKey())
            {
                string taken = settings.HotKeyText;
                settings.HotKey = oldKey;
                settings.HotKeyModifiers = oldModifiers;
                MessageBox.Show(this, "快捷键 " + taken + " 已被占用，仍使用 " + settings.HotKeyText + "。", "兔截",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            settings.Save();
            context.ApplyFloatingLauncherSetting();
            Close();
        }
    }
}
