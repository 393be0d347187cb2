/*
 * Settings tab for one server instance. RefreshInfo copies values from the ServerInstance and its
 * server.properties into the controls, and Save_Click validates them and writes them back through
 * ServerStore. The three Java sources (manual, detected and auto-installed) all end in the single
 * TxtJavaPath text box, and that text is what Save_Click stores as the instance's Java path. The
 * _detecting and _installingJava flags keep scans and downloads from overlapping. Icon and core
 * changes act on disk at once, outside Save_Click, and the tab reports changes to its host through
 * the ServerChanged and RestartRequested events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO.Views
{
    /// <summary>
    /// 「高级选项」标签页：Java 来源（手动 / 检测 / 自动下载安装）、内存与 JVM 参数、编码、自动重启、
    /// server.properties 常用项、服务器图标与核心更换。
    /// </summary>
    public partial class AdvancedTab : UserControl
    {
        /// <summary>
        /// Raised only by the restart button; this tab does not restart the server itself.
        /// </summary>
        public event EventHandler RestartRequested;
        /// <summary>
        /// Raised after a successful save and after a confirmed core change.
        /// </summary>
        public event EventHandler ServerChanged; // 核心/配置改变后通知外层刷新

        private readonly ServerInstance _inst;
        private readonly ServerRunner _runner;
        /// <summary>
        /// Starts empty, so Count checks work before the first detection has run.
        /// </summary>
        private List<JavaInfo> _javas = new List<JavaInfo>();
        private string _installedJavaPath;   // 最近一次自动下载安装得到的 Java
        private bool _detecting;             // 检测是否正在进行（防并发重入）
        private bool _installingJava;        // 是否正在下载安装 Java（防重入）

        public AdvancedTab(ServerInstance inst, ServerRunner runner)
        {
            InitializeComponent();
            _inst = inst;
            _runner = runner;
            // WPF can raise Loaded more than once, for example when the tab is re-added to the
            // visual tree; each time the controls are reloaded from _inst, which discards unsaved
            // edits.
            Loaded += (s, e) => RefreshInfo();
        }

        // ---------------- info ----------------
        public void RefreshInfo()
        {
            TxtJavaPath.Text = _inst.JavaPath ?? "";
            TxtDisplayName.Text = _inst.Name ?? "";
            TxtMinMem.Text = _inst.MinMemoryMb.ToString();
            TxtMaxMem.Text = _inst.MaxMemoryMb.ToString();
            TxtJvmArgs.Text = _inst.JvmArgs ?? "";
            SelectByContent(CmbOutEncoding, _inst.OutputEncoding);
            SelectByContent(CmbInEncoding, _inst.InputEncoding);

            // motd falls back to the instance name, and the other keys fall back to the defaults
            // shown, when server.properties lacks them.
            var p = new PropertiesFile(_inst.PropertiesPath);
            TxtMotd.Text = p.Get("motd", _inst.Name);
            TxtMaxPlayers.Text = p.Get("max-players", "20");
            TxtSpawnProtection.Text = p.Get("spawn-protection", "16");
            SelectByTag(CmbGamemode, p.Get("gamemode", "survival"));
            SelectByTag(CmbDifficulty, p.Get("difficulty", "easy"));
            ChkOnlineMode.IsChecked = p.GetBool("online-mode", true);
            ChkPvp.IsChecked = p.GetBool("pvp", true);
            ChkCommandBlock.IsChecked = p.GetBool("enable-command-block", false);

            ChkAutoRestart.IsChecked = _inst.AutoRestart;
            // Must run after TxtJavaPath is filled, because it reads _inst.JavaPath to choose the
            // Java mode and may reselect the major-version combo.
            ApplyJavaMode();
            UpdateCoreInfo();
            LoadIcon();
            TxtSaveHint.Text = "修改后记得保存";
        }

        private void UpdateCoreInfo()
        {
            // Shows SoftwareId when no software name is stored.
            TxtCurrentCore.Text = _inst.SoftwareName ?? _inst.SoftwareId;
            TxtCurrentVersion.Text = "Minecraft " + _inst.McVersion +
                                     (string.IsNullOrEmpty(_inst.LoaderVersion) ? "" : "  ·  " + _inst.LoaderVersion);
            // In ArgsFile mode the argument file is shown instead of the jar.
            string jarOrArgs = _inst.Mode == LaunchMode.ArgsFile ? _inst.ArgsFilePath : _inst.JarPath;
            TxtJarInfo.Text = "启动文件：" + (string.IsNullOrEmpty(jarOrArgs) ? "（未设置）" : jarOrArgs);
        }

        private void LoadIcon()
        {
            try
            {
                string path = Path.Combine(_inst.Directory, "server-icon.png");
                if (!File.Exists(path)) { ImgIcon.Source = null; return; }
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file during EndInit, so the PNG is not kept locked and
                // PickIcon_Click or ResetIcon_Click can overwrite or delete it later.
                img.CacheOption = BitmapCacheOption.OnLoad;
                // Skips WPF's image cache for this URI; without it, a replaced server-icon.png at
                // the same path could still show the old picture.
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                img.UriSource = new Uri(path);
                img.EndInit();
                ImgIcon.Source = img;
            }
            catch { ImgIcon.Source = null; }
        }

        // ---------------- save ----------------
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Memory rules: min must be at least 256 and max must not be below min; for example
            // min 1024 with max 512 is rejected by the second check.
            if (!int.TryParse(TxtMinMem.Text.Trim(), out int min) || min < 256)
            { await AppDialog.AlertAsync(this, "配置有误", "最小内存需要是不小于 256 的数字。"); return; }
            if (!int.TryParse(TxtMaxMem.Text.Trim(), out int max) || max < min)
            { await AppDialog.AlertAsync(this, "配置有误", "最大内存不能小于最小内存。"); return; }
            if (!int.TryParse(TxtMaxPlayers.Text.Trim(), out int maxPlayers) || maxPlayers < 1)
            { await AppDialog.AlertAsync(this, "配置有误", "最大人数需要是正整数。"); return; }
            // The parse result is ignored; unparsable text leaves spawn at 0, and negatives are
            // clamped to 0 when written below.
            int.TryParse(TxtSpawnProtection.Text.Trim(), out int spawn);

            // 标题（统一名称）：用于服务器列表与窗口标题，不能为空
            string displayName = (TxtDisplayName.Text ?? "").Trim();
            if (displayName.Length == 0)
            { await AppDialog.AlertAsync(this, "标题不能为空", "「软件内显示名称」用于服务器列表和窗口标题，不能留空。MOTD 仍可在下方单独设置。", "知道了"); return; }

            // 校验各 Java 来源：做到「选中的来源就是保存并启动的那个来源」
            // 检测选项卡：必须从列表里选中一个；否则会悄悄沿用上一次路径（体验上像「自动保存」）
            if (RbJavaDetect.IsChecked == true && JavaList.SelectedItem == null)
            { await AppDialog.AlertAsync(this, "未选择 Java",
                _javas.Count == 0
                    ? "没有检测到本机 Java，请改用「选择版本自动下载安装」。"
                    : "请先从检测结果中选择一个 Java。"); return; }
            // 手动填写：有输入才校验（允许留空）
            if (RbJavaManual.IsChecked == true)
            {
                string manual = TxtJavaPath.Text.Trim();
                if (manual.Length > 0 && !File.Exists(manual))
                { await AppDialog.AlertAsync(this, "Java 路径无效", "找不到该文件：\n" + manual); return; }
            }
            // 自动下载安装：路径必须已经是由安装产生的真实 java.exe，不能再是别的来源残留的路径
            if (RbJavaInstall.IsChecked == true)
            {
                string auto = TxtJavaPath.Text.Trim();
                // The installed path must exist and sit under JavaRoot, so a path left over from
                // the manual or detect mode cannot pass as an installed one.
                if (!File.Exists(auto) || !auto.StartsWith(JavaRoot(), StringComparison.OrdinalIgnoreCase))
                { await AppDialog.AlertAsync(this, "尚未安装 Java", "请先点「下载并安装」，安装完成后会自动填入路径并应用。"); return; }
            }

            try
            {
                _inst.Name = displayName;
                // Whichever mode is checked, the saved value is this text box.
                _inst.JavaPath = TxtJavaPath.Text.Trim(); // 已通过上方对应来源的校验
                _inst.MinMemoryMb = min;
                _inst.MaxMemoryMb = max;
                _inst.JvmArgs = (TxtJvmArgs.Text ?? "").Trim();
                _inst.OutputEncoding = SelectedContent(CmbOutEncoding, "UTF-8");
                _inst.InputEncoding = SelectedContent(CmbInEncoding, "UTF-8");
                _inst.AutoRestart = ChkAutoRestart.IsChecked == true;

                var p = new PropertiesFile(_inst.PropertiesPath);
                p.Set("motd", TxtMotd.Text ?? "");
                p.Set("max-players", maxPlayers.ToString());
                // Example: a blank field gives 0, and "-5" is stored as 0.
                p.Set("spawn-protection", Math.Max(0, spawn).ToString());
                p.Set("gamemode", SelectedTag(CmbGamemode, "survival"));
                p.Set("difficulty", SelectedTag(CmbDifficulty, "easy"));
                p.Set("online-mode", ChkOnlineMode.IsChecked == true ? "true" : "false");
                p.Set("pvp", ChkPvp.IsChecked == true ? "true" : "false");
                p.Set("enable-command-block", ChkCommandBlock.IsChecked == true ? "true" : "false");
                // Port is read from the same properties object and keeps the current value when
                // server-port is absent or unparsable.
                _inst.Port = p.GetInt("server-port", _inst.Port);

                // Instance fields are changed in place before this call; if it throws, _inst
                // already holds the new values while the catch shows the error.
                ServerStore.AddOrUpdate(_inst);
                TxtSaveHint.Text = "配置已保存 ✓  （重启服务器后生效）";
                ServerChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                await AppDialog.AlertAsync(this, "保存失败", ex.Message);
            }
        }

        private void Reload_Click(object sender, RoutedEventArgs e) => RefreshInfo();

        private void Restart_Click(object sender, RoutedEventArgs e) => RestartRequested?.Invoke(this, EventArgs.Empty);

        private async void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // The directory is quoted so paths with spaces reach explorer.exe as one argument.
            try { Process.Start("explorer.exe", "\"" + _inst.Directory + "\""); }
            catch (Exception ex) { await AppDialog.AlertAsync(this, "无法打开文件夹", ex.Message); }
        }

        // ---------------- java（三种来源：手动 / 检测 / 自动下载安装）----------------

        // 由安装产生的 Java 根目录（ELTARO/Java/<主版本>）；
        // 用来判定「现在用的 Java」是不是自动下载安装管理的，而不是混淆成手动路径。
        private static string JavaRoot()
            => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ELTARO", "Java");

        private void ApplyJavaMode()
        {
            // Returns while the radio buttons do not exist yet.
            if (RbJavaInstall == null) return;
            string cur = _inst.JavaPath ?? "";
            if (cur.Length > 0 && cur.StartsWith(JavaRoot(), StringComparison.OrdinalIgnoreCase))
            {
                _installedJavaPath = cur;                      // 已经是自动下载安装的 → 进自动模式
                // Recovers the major version from the folder name under JavaRoot, e.g. a path like
                // ...\ELTARO\Java\17\...\java.exe gives 17. When it yields 0, the combo keeps its
                // XAML default of Java 21.
                int m = MajorFromDownloadedPath(cur);
                if (m > 0) SelectMajorItem(m);
                RbJavaInstall.IsChecked = true;
                TxtJavaDownload.Text = "已安装并应用：" + cur;
            }
            else
            {
                // Otherwise the combo is preset to the major version suggested for this Minecraft
                // version, so a later download starts from a fitting choice.
                SelectMajorItem(JavaManager.SuggestedMajor(_inst.McVersion));
                RbJavaDetect.IsChecked = true;                 // 否则默认走「检测」
            }
            // Checking a radio button above may already have raised JavaMode_Changed; this call
            // makes the panel visibility match in either case.
            UpdateJavaPanels();
        }

        /// <summary>切换「手动 / 检测 / 自动下载安装」三个页签时触发。</summary>
        private void JavaMode_Changed(object sender, RoutedEventArgs e)
        {
            // 这个事件可能在 InitializeComponent 期间就触发（控件刚创建），
            // 此时其余控件还是 null，必须先判空再碰它们。
            if (PanelJavaManual == null) return;
            // Only the panel for the checked source is visible.
            UpdateJavaPanels();
            // 切回「自动下载安装」时，重新填入已安装的 Java 路径
            if (RbJavaInstall.IsChecked == true &&
                !string.IsNullOrEmpty(_installedJavaPath) && File.Exists(_installedJavaPath))
            {
                // Only a path that still exists on disk is put back.
                TxtJavaPath.Text = _installedJavaPath;
            }
            // 切到「检测」页时才做（且只在确实没检测到时自动检测一次，而非每次切页签都重扫磁盘）
            if (RbJavaDetect.IsChecked == true)
            {
                // The task is not awaited; ReloadJavaAsync catches its own errors and writes them
                // to TxtDetectHint.
                if (_javas.Count == 0 && !_detecting) _ = ReloadJavaAsync();
                else SyncDetectionSelection();
            }
        }

        private void UpdateJavaPanels()
        {
            if (PanelJavaManual == null) return;
            PanelJavaManual.Visibility = RbJavaManual.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelJavaDetect.Visibility = RbJavaDetect.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelJavaInstall.Visibility = RbJavaInstall.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 重新扫描本机 Java。检测进行中时直接返回，防止两次并发操作同一个列表和 JavaList。
        /// </summary>
        private async Task ReloadJavaAsync()
        {
            // The flag is set and cleared on the UI thread, so a second call during the await
            // returns at once.
            if (_detecting) return;
            _detecting = true;
            TxtDetectHint.Text = "正在检测本机 Java ...";
            try
            {
                _javas = await JavaManager.DetectAsync();
                // 先置空再赋值，保证列表拿到全新的内容
                JavaList.ItemsSource = null;
                JavaList.ItemsSource = _javas;
                TxtDetectHint.Text = _javas.Count == 0
                    ? "没有检测到 Java，可改用「选择版本自动下载安装」。"
                    : "已检测到 " + _javas.Count + " 个 Java，选中一个后点「保存配置」生效。";
                SyncDetectionSelection();
            }
            catch (Exception ex) { TxtDetectHint.Text = "检测失败：" + ex.Message; }
            finally { _detecting = false; }
        }

        /// <summary>把「列表里选中的项」和「最终要保存的路径」对齐。</summary>
        private void SyncDetectionSelection()
        {
            if (JavaList == null || _javas.Count == 0) return;
            // The list item whose path equals the text box, ignoring case, is preferred; otherwise
            // the current selection is kept, or the first item is chosen. Setting SelectedIndex
            // raises JavaList_SelectionChanged, so with paths [A, B] and an unlisted text-box
            // path, the box becomes A.
            int idx = _javas.FindIndex(j => string.Equals(j.Path, TxtJavaPath.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (idx < 0) idx = JavaList.SelectedIndex < 0 ? 0 : JavaList.SelectedIndex;
            JavaList.SelectedIndex = idx;
        }

        private void JavaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only Detect mode copies the selection into the path, so selection changes made while
            // the list is hidden do not overwrite a manual or installed path.
            if (JavaList.SelectedItem is JavaInfo j && RbJavaDetect != null && RbJavaDetect.IsChecked == true)
                TxtJavaPath.Text = j.Path;
        }

        private void BrowseJava_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Java 可执行文件|java.exe;javaw.exe|所有文件|*.*" };
            if (dlg.ShowDialog() == true) TxtJavaPath.Text = dlg.FileName;
        }

        /// <summary>「自动选择」按钮：挑本机里版本最匹配的 Java 填入手动路径。</summary>
        private async void AutoFillJava_Click(object sender, RoutedEventArgs e)
        {
            // Runs its own scan and leaves _javas and JavaList untouched.
            var list = await JavaManager.DetectAsync();
            if (list.Count == 0) { await AppDialog.AlertAsync(this, "检测 Java", "没有检测到 Java。"); return; }
            TxtJavaPath.Text = PickBestJava(list).Path;
        }

        private async void DetectJava_Click(object sender, RoutedEventArgs e)
        {
            await ReloadJavaAsync();
        }

        private JavaInfo PickBestJava(List<JavaInfo> list)
        {
            // Takes the first entry in detection order whose major is at least the suggested one,
            // not the closest. With need 17 and majors [8, 21, 17] it returns 21; with none high
            // enough it returns list[0]. The caller guarantees a non-empty list.
            int need = JavaManager.SuggestedMajor(_inst.McVersion);
            foreach (var j in list)
                if (j.Major >= need) return j;
            return list[0];
        }

        // ---------------- java auto install ----------------
        private async void InstallJava_Click(object sender, RoutedEventArgs e)
        {
            // The button is also disabled below, but the flag also covers a second click that
            // arrives before that takes effect.
            if (_installingJava) return;          // 防止重入，重复会下载第二次 Java
            _installingJava = true;
            BtnInstallJava.IsEnabled = false;
            BtnInstallJava.Content = "正在下载 ...";
            PbJavaDownload.Visibility = Visibility.Visible;
            PbJavaDownload.Value = 0;

            // Read before the await, so changing the combo during the download does not change the
            // target folder.
            int major = SelectedMajor();
            try
            {
                // The folder JavaRoot\<major> is what MajorFromDownloadedPath later reads back to
                // restore the combo.
                string dir = Path.Combine(JavaRoot(), major.ToString());
                // Progress<T> built on the UI thread posts its callbacks back to that thread, so
                // these lambdas may touch controls.
                var logP = new Progress<string>(m => TxtJavaDownload.Text = m);
                var pct = new Progress<double>(p =>
                {
                    // Clamped to 0..1, the same scale as the final Value of 1 set after success.
                    double v = Math.Max(0, Math.Min(1, p));
                    PbJavaDownload.Value = v;
                });
                var spd = new Progress<DlProgress>(p =>
                {
                    // Speed updates and log messages write to the same text block, so whichever
                    // arrives last is shown.
                    if (p.Speed > 0) TxtJavaDownload.Text = "正在下载 Java " + major + " ... " + ELTARO.Services.Web.Human((long)p.Speed) + "/s";
                });
                string exe = await JavaManager.DownloadJreAsync(major, dir, pct, logP, System.Threading.CancellationToken.None, spd);
                PbJavaDownload.Value = 1;
                // Kept so that leaving and returning to the install mode refills the path.
                _installedJavaPath = exe;
                TxtJavaPath.Text = exe;
                TxtJavaDownload.Text = "Java " + major + " 已安装并应用（保存配置后生效）：" + exe;
            }
            catch (Exception ex)
            {
                // The bar is hidden only on failure; after success it stays at full.
                PbJavaDownload.Visibility = Visibility.Collapsed;
                await AppDialog.AlertAsync(this, "安装 Java 失败", ex.Message);
            }
            finally
            {
                _installingJava = false;
                BtnInstallJava.IsEnabled = true;
                BtnInstallJava.Content = "下载并安装";
            }
        }

        private int SelectedMajor()
        {
            // Parses item text such as "Java 17" into 17; any other selection falls back to 21.
            if (CmbJavaMajor.SelectedItem is ComboBoxItem item &&
                int.TryParse(Convert.ToString(item.Content).Replace("Java ", "").Trim(), out int v))
                return v;
            return 21;
        }

        private void SelectMajorItem(int major)
        {
            if (CmbJavaMajor == null) return;
            foreach (var it in CmbJavaMajor.Items)
            {
                // Only an exact "Java <major>" text matches; with no match the combo keeps its
                // current selection.
                if (it is ComboBoxItem c && Convert.ToString(c.Content) == "Java " + major)
                { CmbJavaMajor.SelectedItem = c; return; }
            }
        }

        private static int MajorFromDownloadedPath(string path)
        {
            try
            {
                string root = JavaRoot();
                if (string.IsNullOrEmpty(path) || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return 0;
                // Example: root C:\App\ELTARO\Java and path C:\App\ELTARO\Java\17\bin\java.exe
                // give rel "17\bin\java.exe", whose first segment "17" parses to 17; a non-numeric
                // first segment gives 0.
                string rel = path.Substring(root.Length).TrimStart('\\', '/');
                var parts = rel.Split(new[] { '\\', '/' });
                return parts.Length > 0 && int.TryParse(parts[0], out int m) ? m : 0;
            }
            catch { return 0; }
        }

        // ---------------- icon ----------------
        private async void PickIcon_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "PNG 图片|*.png" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                BitmapFrame frame;
                using (var fs = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read))
                    frame = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
                // Only the dimensions are checked; the original file bytes are copied unchanged
                // below.
                if (frame.PixelWidth != 64 || frame.PixelHeight != 64)
                {
                    await AppDialog.AlertAsync(this, "图标尺寸不符", "Minecraft 要求图标必须是 64×64 像素，当前图片为 " + frame.PixelWidth + "×" + frame.PixelHeight + "。");
                    return;
                }
                if (!Directory.Exists(_inst.Directory)) Directory.CreateDirectory(_inst.Directory);
                // Overwrites any existing icon; LoadIcon then reloads it past the image cache.
                File.Copy(dlg.FileName, Path.Combine(_inst.Directory, "server-icon.png"), true);
                LoadIcon();
                TxtSaveHint.Text = "图标已更新 ✓";
            }
            catch (Exception ex)
            {
                await AppDialog.AlertAsync(this, "设置图标失败", ex.Message);
            }
        }

        private async void ResetIcon_Click(object sender, RoutedEventArgs e)
        {
            string path = Path.Combine(_inst.Directory, "server-icon.png");
            // Deleting the file counts as the default; LoadIcon then clears the preview because
            // the file is gone.
            try { if (File.Exists(path)) File.Delete(path); LoadIcon(); }
            catch (Exception ex) { await AppDialog.AlertAsync(this, "无法恢复默认图标", ex.Message); }
        }

        // ---------------- core change ----------------
        private async void ChangeCore_Click(object sender, RoutedEventArgs e)
        {
            // A core change is refused while the runner reports the server as running.
            if (_runner.IsRunning)
            {
                await AppDialog.AlertAsync(this, "无法更换核心", "请先停止服务器再更换核心。", "知道了");
                return;
            }
            var win = new ChangeServerWindow(_inst) { Owner = Window.GetWindow(this) };
            // Only a confirmed dialog refreshes the core text and notifies the host; cancelling
            // leaves everything as it was.
            if (win.ShowDialog() == true)
            {
                UpdateCoreInfo();
                ServerChanged?.Invoke(this, EventArgs.Empty);
                await AppDialog.AlertAsync(this, "更换完成", "服务端已更换完成。", "知道了");
            }
        }

        // ---------------- combobox helpers ----------------
        private static void SelectByTag(ComboBox cmb, string tag)
        {
            foreach (var it in cmb.Items)
            {
                // Tags are compared ignoring case, so "Survival" in the file selects the
                // "survival" item.
                if (it is ComboBoxItem c && string.Equals(Convert.ToString(c.Tag), tag, StringComparison.OrdinalIgnoreCase))
                { cmb.SelectedItem = c; return; }
            }
            // With no matching tag, the current selection stays; the first item is chosen only
            // when nothing is selected.
            if (cmb.SelectedIndex < 0) cmb.SelectedIndex = 0;
        }

        private static string SelectedTag(ComboBox cmb, string fallback)
        {
            // An item without a Tag counts as no selection and yields the fallback.
            if (cmb.SelectedItem is ComboBoxItem c && c.Tag != null) return Convert.ToString(c.Tag);
            return fallback;
        }

        private static void SelectByContent(ComboBox cmb, string content)
        {
            // A missing encoding is treated as UTF-8 before matching item text.
            if (string.IsNullOrEmpty(content)) content = "UTF-8";
            foreach (var it in cmb.Items)
            {
                if (it is ComboBoxItem c && string.Equals(Convert.ToString(c.Content), content, StringComparison.OrdinalIgnoreCase))
                { cmb.SelectedItem = c; return; }
            }
            if (cmb.SelectedIndex < 0) cmb.SelectedIndex = 0;
        }

        private static string SelectedContent(ComboBox cmb, string fallback)
        {
            // Returns the item's visible text, the same text SelectByContent matches on when
            // loading.
            return cmb.SelectedItem is ComboBoxItem c ? Convert.ToString(c.Content) : fallback;
        }
    }
}
