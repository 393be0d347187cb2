/*
 * Drives a five-step wizard that creates a Minecraft server: pick a core, a game version and a
 * build, set Java and options, then download. ShowStep moves between panels with an animation and
 * updates _step at once, while UpdateStep and UpdateStatus work out buttons and status text from
 * the shared flags _busy, _loading, _animating and _completed. Each async list load and each step
 * animation takes a generation number from _loadGen or _stepGen and drops its results if
 * CancelLoading or a newer operation has bumped that counter in the meantime. RunDownloadAsync is
 * started from step 4 or by a retry on step 5. It fetches Java if asked, gets and runs a download
 * plan, writes server.properties and eula.txt, and saves the instance to ServerStore.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using ELTARO.Models;
using ELTARO.Services;
using WinForms = System.Windows.Forms;

namespace ELTARO.Views
{
    /// <summary>
    /// 创建新服务器的 5 步向导：选核心 → 选游戏版本 → 选构建 → Java 与参数 → 下载。
    /// 版本与构建列表由各核心的解析器获取。
    /// </summary>
    public partial class DownloadView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Current wizard step from 1 to 5; PanelOf maps any value other than 1 to 4 to Panel5.
        /// </summary>
        private int _step = 1;

        /// <summary>
        /// Created fresh for each download attempt, so cancelling one run does not affect a retry;
        /// Cancel_Click signals it only while _busy.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;
        /// <summary>
        /// True for the whole of RunDownloadAsync; it blocks navigation, reset and PrepareNew.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True while a game version or build list is being fetched; only the load that still owns
        /// the current _loadGen clears it.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set only after a download fully succeeds; it turns the step 5 Next button into "view
        /// server list" and lets PrepareNew reset the wizard.
        /// </summary>
        private bool _completed;
        /// <summary>
        /// True from the start of ShowStep until the slide-in finishes or CancelLoading clears it;
        /// it disables Next and Back.
        /// </summary>
        private bool _animating;
        /// <summary>
        /// Guards the Loaded handler so Java detection and the default core choice happen only once
        /// per instance.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Bumped by every list load and by CancelLoading; an async load applies results only if
        /// the counter still equals the value it took at start.
        /// </summary>
        private int _loadGen;
        /// <summary>
        /// Same idea for panel animations: the Completed handlers of ShowStep and AnimatePanelIn
        /// check it and return if a newer switch or CancelLoading has bumped it.
        /// </summary>
        private int _stepGen;

        /// <summary>
        /// Holds the unfiltered version list from the resolver; ApplyGameFilter builds a separate
        /// filtered list for the UI from it.
        /// </summary>
        private List<VersionEntry> _gameVersions = new List<VersionEntry>();
        private List<BuildOption> _builds = new List<BuildOption>();
        private List<JavaInfo> _javas = new List<JavaInfo>();
        /// <summary>
        /// Bound to LogList; the download log callback keeps it at no more than 500 lines.
        /// </summary>
        private readonly ObservableCollection<string> _log = new ObservableCollection<string>();

        /// <summary>最近创建的服务器（完成后可由其他页面读取）</summary>
        private static ServerInstance _lastCreated;
        /// <summary>
        /// Static, so every instance of the view shares it; StoreLast sets it only after a
        /// successful download.
        /// </summary>
        public static ServerInstance LastCreated { get { return _lastCreated; } }

        /// <summary>
        /// Wires the list sources and selection handlers, then fills default directory, name and
        /// port from the current ServerStore contents.
        /// </summary>
        public DownloadView()
        {
            InitializeComponent();

            SoftwareList.ItemsSource = ServerSoftware.All;
            JavaList.ItemsSource = _javas;
            LogList.ItemsSource = _log;

            // A core change goes through SoftwareChanged because it must throw away any loaded
            // versions and builds.
            SoftwareList.SelectionChanged += delegate { SoftwareChanged(); };
            GameVersionList.SelectionChanged += delegate { UpdateStatus(); };
            BuildList.SelectionChanged += delegate { UpdateStatus(); };

            TxtDir.Text = NewDirectory();
            TxtName.Text = NewServerName();
            TxtPort.Text = NewPort().ToString();

            // Loaded can fire each time the control re-enters the visual tree, which is why the
            // _initialized guard below exists.
            Loaded += async delegate
            {
                // 只在同一个实例第一次加载时做异步 Java 检测；
                // 之后重新导航到该视图时不会再次检测或覆盖当前步骤。
                if (_initialized) return;
                _initialized = true;

                // Detects Java only when the list is still empty.
                if (_javas.Count == 0) await ReloadJavaAsync();
                // Selecting index 1 when nothing is chosen raises SelectionChanged, which runs
                // SoftwareChanged before the first UpdateStep.
                if (SoftwareList.SelectedIndex < 0) SoftwareList.SelectedIndex = 1;
                SetPanelVisibility();
                UpdateStep();
            };
        }

        #region 步骤流转

        /// <summary>
        /// Recomputes step dots, button visibility, labels and enabled state from _step and the
        /// flags; it must run after any of them changes.
        /// </summary>
        private void UpdateStep()
        {
            if (BtnNext == null || TxtStatus == null) return; // UI 尚未初始化完成

            // Every dot up to the current step is lit; on step 3, dots 1 to 3 are active and 4 and
            // 5 are dim.
            Highlight(StepDot1, StepTxt1, _step >= 1);
            Highlight(StepDot2, StepTxt2, _step >= 2);
            Highlight(StepDot3, StepTxt3, _step >= 3);
            Highlight(StepDot4, StepTxt4, _step >= 4);
            Highlight(StepDot5, StepTxt5, _step >= 5);

            // Back is hidden on step 1 and during a download; Cancel is hidden on step 5 once no
            // download is running, since there is nothing left to cancel there.
            BtnBack.Visibility = (_step == 1 || _busy) ? Visibility.Collapsed : Visibility.Visible;
            BtnCancel.Visibility = (_step == 5 && !_busy) ? Visibility.Collapsed : Visibility.Visible;
            BtnCancel.Content = (_step == 5 && _busy) ? "取消下载" : "取消";

            // On step 5 the label follows state: "下载中" while busy, "查看服务器列表" after success, and
            // "重试下载" after a failure or cancel.
            BtnNext.Content = _step == 4 ? "开始下载" : (_step == 5 ? (_busy ? "下载中 ..." : (_completed ? "查看服务器列表" : "重试下载")) : "下一步");
            BtnAnother.Visibility = (_step == 5 && _completed && !_busy) ? Visibility.Visible : Visibility.Collapsed;

            // 未勾选 EULA 时在步骤 4 禁用「开始下载」
            bool eulaMissing = _step == 4 && ChkEula != null && ChkEula.IsChecked != true;
            // Any running download, list load or animation disables Next, so repeated clicks
            // cannot start overlapping work or skip steps.
            BtnNext.IsEnabled = !_busy && !_loading && !_animating && !eulaMissing;
            BtnNext.ToolTip = eulaMissing ? "请先勾选同意 Minecraft 最终用户许可协议（EULA）" : null;
            BtnBack.IsEnabled = !_busy && !_loading && !_animating;

            UpdateStatus();
        }

        /// <summary>
        /// Maps a step number to its panel; any number outside 1 to 4 falls through to Panel5.
        /// </summary>
        private FrameworkElement PanelOf(int step)
        {
            switch (step)
            {
                case 1: return Panel1;
                case 2: return Panel2;
                case 3: return Panel3;
                case 4: return Panel4;
                default: return Panel5;
            }
        }

        /// <summary>确保只有当前步骤可见并参与命中测试；动画期间的透明度与变换由 ShowStep 管理。</summary>
        private void SetPanelVisibility()
        {
            // While _animating it only toggles visibility and hit testing, and leaves opacity and
            // transform to the running animation.
            for (int i = 1; i <= 5; i++)
            {
                var p = PanelOf(i);
                if (p == null) continue;
                if (i == _step)
                {
                    p.Visibility = Visibility.Visible;
                    p.IsHitTestVisible = true;
                    if (!_animating)
                    {
                        // Clearing the animation first is needed because a finished
                        // DoubleAnimation keeps holding its end value, so setting Opacity alone
                        // would have no effect.
                        p.BeginAnimation(UIElement.OpacityProperty, null);
                        p.Opacity = 1;
                        p.RenderTransform = null;
                    }
                }
                else p.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>切换步骤：当前画面淡出，新画面竖直微移 + 淡入；forward 表示前进（内容从下方进入）</summary>
        private void ShowStep(int step, bool forward)
        {
            // _step changes right away, before any animation runs, so Next_Click and UpdateStatus
            // already see the new step while the transition plays.
            if (step == _step || _animating) return;
            int gen = ++_stepGen;
            var from = PanelOf(_step);
            var to = PanelOf(step);
            _step = step;
            _animating = true;
            UpdateStep(); // 动画期间暂禁切换按钮，避免连续点击跳过多步

            // Without both panels there is nothing to animate, so it switches at once and clears
            // _animating itself.
            if (from == null || to == null)
            {
                // 任一面板为 null：直接切换，不动画
                SetPanelVisibility();
                _animating = false;
                UpdateStep();
                return;
            }

            // The outgoing panel stops taking clicks for the 110 ms fade-out.
            from.IsHitTestVisible = false;
            var hide = new System.Windows.Media.Animation.DoubleAnimation(1, 0, System.TimeSpan.FromMilliseconds(110));
            hide.Completed += delegate
            {
                if (gen != _stepGen) return;            // 快速切换时忽略过期的回调
                // Drops the held fade-out value so the old panel is fully opaque the next time it
                // is shown.
                from.BeginAnimation(UIElement.OpacityProperty, null);
                from.Opacity = 1;
                // _animating is still true, so SetPanelVisibility collapses the old panel and
                // shows the new one without touching its opacity; AnimatePanelIn sets that.
                SetPanelVisibility();
                AnimatePanelIn(to, forward, gen);
            };
            from.BeginAnimation(UIElement.OpacityProperty, hide);
        }

        /// <summary>新面板入场：0.24s 淡入 + 0.32s 竖直位移回 0（EaseOut），位移结束时收尾</summary>
        private void AnimatePanelIn(FrameworkElement el, bool forward, int gen)
        {
            // In WPF a positive Y moves content down, so going forward starts 20 px below and
            // going back starts 20 px above, both sliding to 0.
            double from = forward ? 20 : -20;
            var tf = new System.Windows.Media.TranslateTransform(0, from);
            el.RenderTransform = tf;
            el.Opacity = 0;
            el.IsHitTestVisible = true;

            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            var fade = new System.Windows.Media.Animation.DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(240)) { EasingFunction = ease };
            var slide = new System.Windows.Media.Animation.DoubleAnimation(from, 0, System.TimeSpan.FromMilliseconds(320)) { EasingFunction = ease };
            // Cleanup hangs on the slide because at 320 ms it outlasts the 240 ms fade; by then
            // both animations have ended.
            slide.Completed += delegate
            {
                if (gen != _stepGen) return;
                el.RenderTransform = null;              // 不留下临时变换
                el.BeginAnimation(UIElement.OpacityProperty, null);
                el.Opacity = 1;
                _animating = false;
                UpdateStep();
            };
            // The fade runs on the panel's Opacity and the slide on the transform's Y, so the two
            // play at the same time.
            el.BeginAnimation(UIElement.OpacityProperty, fade);
            tf.BeginAnimation(TranslateTransform.YProperty, slide);
        }

        /// <summary>
        /// Active dots use AccentBrush with a fixed dark text color; inactive ones use
        /// Surface2Brush and TextDimBrush from resources.
        /// </summary>
        private void Highlight(Border dot, TextBlock text, bool active)
        {
            dot.Background = active ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("Surface2Brush");
            text.Foreground = active ? new SolidColorBrush(Color.FromRgb(11, 13, 18)) : (Brush)FindResource("TextDimBrush");
        }

        /// <summary>
        /// Sets the status line for steps 1 to 4 from the current selections; on step 5 it leaves
        /// TxtStatus as it is.
        /// </summary>
        private void UpdateStatus()
        {
            ServerSoftware sw = SoftwareList.SelectedItem as ServerSoftware;
            VersionEntry ver = GameVersionList.SelectedItem as VersionEntry;
            BuildOption build = BuildList.SelectedItem as BuildOption;

            switch (_step)
            {
                case 1:
                    TxtStatus.Text = sw == null ? "请选择一个服务端核心" : "已选择 " + sw.Name + "（" + sw.KindText + "）";
                    break;
                case 2:
                    TxtStatus.Text = (sw != null ? sw.Name + " · " : "") + (ver == null ? "请选择它支持的游戏版本" : "已选择 Minecraft " + ver.Id);
                    break;
                // With a core and version but no build, this gives "<name> <id> · 请选择构建版本"; if
                // either is missing it shows only the prompt.
                case 3:
                    TxtStatus.Text = sw != null && ver != null
                        ? sw.Name + " " + ver.Id + (build == null ? " · 请选择构建版本" : " · " + build.Label)
                        : "请选择构建版本";
                    break;
                case 4:
                    TxtStatus.Text = "确认 Java、端口与内存后开始下载";
                    break;
            }
        }

        /// <summary>
        /// Each step checks its own selection, starts the transition and then loads the next step's
        /// data while the animation plays; ShowStep has already set _step by the time the load
        /// begins.
        /// </summary>
        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            // Next_Click is async void, so this guard is what prevents a second click from
            // starting another load or download.
            if (_busy || _loading || _animating) return;

            if (_step == 1)
            {
                if (SoftwareList.SelectedItem == null)
                {
                    await AppDialog.AlertAsync(this, "请选择核心", "请先选择一个服务端核心。", "知道了");
                    return;
                }
                // Switching first lets the step 2 panel show the loading hint while versions are
                // fetched.
                ShowStep(2, true);
                await LoadGameVersionsAsync();
            }
            else if (_step == 2)
            {
                if (GameVersionList.SelectedItem == null)
                {
                    await AppDialog.AlertAsync(this, "请选择版本", "请先选择一个游戏版本。", "知道了");
                    return;
                }
                ShowStep(3, true);
                await LoadBuildsAsync();
            }
            else if (_step == 3)
            {
                if (BuildList.SelectedItem == null)
                {
                    await AppDialog.AlertAsync(this, "请选择构建", "请选择一个服务端构建版本。", "知道了");
                    return;
                }
                // Runs before entering step 4 so the Java choice matches the selected game
                // version.
                SuggestJava();
                ShowStep(4, true);
            }
            else if (_step == 4)
            {
                // ValidateStep4Async shows its own dialog on failure.
                if (!await ValidateStep4Async()) return;
                ShowStep(5, true);
                // RunDownloadAsync handles its own errors and leaves the wizard on step 5.
                await RunDownloadAsync();
            }
            else
            {
                // 第 5 步：完成后可去「一键启动」，失败时可原地重试
                if (_completed)
                {
                    // MainWindow.Current may be null, in which case the click does nothing.
                    if (MainWindow.Current != null) MainWindow.Current.NavigateTo("launch");
                }
                else await RunDownloadAsync();
            }
        }

        /// <summary>
        /// 切换回到此导航项时的回调：若页面被留在「已完成」状态则重置为步骤 1
        ///（直接走左侧导航进入本页相当于开启全新的创建流程）。
        /// </summary>
        public void PrepareNew()
        {
            if (_busy) return;
            if (_completed) ResetWizard();
        }

        private void CreateAnother_Click(object sender, RoutedEventArgs e)
        {
            // A running download blocks the reset.
            if (_busy) return;
            ResetWizard();
        }

        /// <summary>
        /// Cancels pending loads and animations first so their callbacks drop their results.
        /// Directory, name and port are recomputed because ServerStore now holds the server just
        /// saved; list selections are kept.
        /// </summary>
        private void ResetWizard()
        {
            CancelLoading();
            _completed = false;
            _step = 1;
            _log.Clear();

            PbDownload.Value = 0;
            TxtDownloadPct.Text = "";
            TxtSpeed.Text = "";
            TxtDownloadTitle.Text = "准备开始下载 ...";

            TxtDir.Text = NewDirectory();
            TxtName.Text = NewServerName();
            TxtPort.Text = NewPort().ToString();

            SetPanelVisibility();
            UpdateStep();
        }

        /// <summary>创建全新的服务器文件夹名，避免覆盖已有记录</summary>
        private static string NewDirectory()
        {
            string root = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ELTARO");
            string name = "server-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string full = System.IO.Path.Combine(root, name);
            int n = 2;
            while (System.IO.Directory.Exists(full)) full = System.IO.Path.Combine(root, name + "-" + n++);
            return full;
        }

        /// <summary>默认服务器名称（避免重名）</summary>
        private static string NewServerName()
        {
            var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (ServerStore.Current != null && ServerStore.Current.Servers != null)
                foreach (var s in ServerStore.Current.Servers) if (!string.IsNullOrEmpty(s.Name)) names.Add(s.Name);
            string basic = "我的 Minecraft 服务器";
            if (!names.Contains(basic)) return basic;
            int n = 2;
            while (names.Contains(basic + " " + n)) n++;
            return basic + " " + n;
        }

        /// <summary>默认端口：从 25565 起挑一个未被占用的</summary>
        private static int NewPort()
        {
            var used = new System.Collections.Generic.HashSet<int>();
            if (ServerStore.Current != null && ServerStore.Current.Servers != null)
                foreach (var s in ServerStore.Current.Servers) used.Add(s.Port);
            int p = 25565;
            while (used.Contains(p) && p < 65535) p++;
            return p;
        }

        /// <summary>
        /// Back is ignored during a load or animation; on step 1 there is nowhere to go.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _loading || _animating) return;
            if (_step > 1) ShowStep(_step - 1, false);
        }

        /// <summary>
        /// During a download this only signals the token, and RunDownloadAsync then reports the
        /// cancel and stays on step 5. Otherwise pending loads are dropped and the wizard returns
        /// to step 1.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_busy && _cts != null) { _cts.Cancel(); return; }
            CancelLoading();
            // On step 1 ShowStep would return early because the step is unchanged, so the panels
            // are refreshed directly.
            if (_step > 1) ShowStep(1, false); else { SetPanelVisibility(); UpdateStep(); }
        }

        /// <summary>中断加载、换核心等：让过期回调失效、停掉转圈、还原面板动画状态</summary>
        private void CancelLoading()
        {
            _loadGen++;
            _stepGen++; // 作废进行中的步骤切换动画回调（它会还原 _animating）
            _animating = false;
            _loading = false;
            ResetPanelStates();
            if (PbBuild != null) PbBuild.Visibility = Visibility.Collapsed;
            UpdateStep();
        }

        /// <summary>
        /// Removes held animations and temporary transforms from all five panels; visibility is not
        /// changed here.
        /// </summary>
        private void ResetPanelStates()
        {
            for (int i = 1; i <= 5; i++)
            {
                var p = PanelOf(i);
                if (p == null) continue;
                p.BeginAnimation(UIElement.OpacityProperty, null);
                p.Opacity = 1;
                p.RenderTransform = null;
                p.IsHitTestVisible = true;
            }
        }

        #endregion

        #region 步骤 1~3：核心 → 游戏版本 → 构建

        /// <summary>
        /// Also runs for the default selection made in the Loaded handler.
        /// </summary>
        private void SoftwareChanged()
        {
            // 换核心时核心的游戏版本列表都不同：作废进行中的加载并清空下游结果
            CancelLoading();
            _gameVersions = new List<VersionEntry>();
            GameVersionList.ItemsSource = null;
            _builds = new List<BuildOption>();
            BuildList.ItemsSource = null;

            ServerSoftware sw = SoftwareList.SelectedItem as ServerSoftware;
            // When the core changes after step 1, the hint says versions will load on the next
            // step instead of showing an empty list.
            if (_step > 1 && sw != null)
            {
                TxtGameHint.Text = sw.Name + " 支持的版本将在进入下一步时加载";
                TxtStatus.Text = "已选择 " + sw.Name + "（" + sw.KindText + "）";
            }
            UpdateStatus();
        }

        /// <summary>
        /// Takes a new generation before fetching. If the load is superseded, its results, its
        /// error text and the _loading reset are all skipped, because the newer operation owns
        /// them.
        /// </summary>
        private async System.Threading.Tasks.Task LoadGameVersionsAsync()
        {
            ServerSoftware sw = SoftwareList.SelectedItem as ServerSoftware;
            if (sw == null) return;
            int gen = ++_loadGen;
            _loading = true;
            UpdateStep();

            TxtGameHint.Text = "正在获取 " + sw.Name + " 支持的游戏版本 ...";
            GameVersionList.ItemsSource = null;
            _gameVersions = new List<VersionEntry>();

            try
            {
                List<VersionEntry> list = await FetchVersionsAsync(sw);
                if (gen != _loadGen) return; // 已取消或已切换核心
                _gameVersions = list;
                ApplyGameFilter();
                // Release versions are counted over the full list, not the filtered one.
                int releases = 0;
                foreach (VersionEntry v in _gameVersions) if (v.IsRelease) releases++;
                TxtGameHint.Text = _gameVersions.Count > 0
                    ? sw.Name + " 支持 " + _gameVersions.Count + " 个版本（正式版 " + releases + "）"
                    : sw.Name + " 暂时没有可用版本，请更换核心";
            }
            catch (Exception ex)
            {
                if (gen != _loadGen) return;
                TxtGameHint.Text = "获取失败：" + ex.Message + "，可点击「刷新」重试";
            }
            finally { if (gen == _loadGen) { _loading = false; UpdateStep(); } }
        }

        /// <summary>按核心 Id 选择版本来源</summary>
        private static async System.Threading.Tasks.Task<List<VersionEntry>> FetchVersionsAsync(ServerSoftware sw)
        {
            switch ((sw.Id ?? "").ToLowerInvariant())
            {
                case "vanilla":   return await VanillaResolver.VersionsAsync();
                case "paper":     return await PaperResolver.VersionsAsync("paper");
                case "folia":     return await PaperResolver.VersionsAsync("folia");
                case "velocity":  return await PaperResolver.VersionsAsync("velocity");
                case "waterfall": return await PaperResolver.VersionsAsync("waterfall");
                case "leaves":    return await LeavesResolver.VersionsAsync();
                case "purpur":    return await PurpurResolver.VersionsAsync();
                case "spigot":    return await SpigotResolver.VersionsAsync();
                case "fabric":    return await FabricResolver.VersionsAsync();
                case "forge":     return await ForgeResolver.VersionsAsync("forge");
                case "neoforge":  return await ForgeResolver.VersionsAsync("neoforge");
                case "arclight":  return await ArclightResolver.VersionsAsync();
                default: throw new NotSupportedException(sw.Id);
            }
        }

        /// <summary>按「正式版」总开关 + 搜索框过滤游戏版本列表（保持源顺序）</summary>
        private void ApplyGameFilter()
        {
            // The filter handlers can fire while XAML is still loading, before every named control
            // is set.
            if (TxtGameSearch == null || ChkGameReleaseOnly == null || GameVersionList == null) return;
            string q = (TxtGameSearch.Text ?? "").Trim();
            bool only = ChkGameReleaseOnly.IsChecked == true;
            var filtered = new System.Collections.Generic.List<VersionEntry>();
            foreach (VersionEntry v in _gameVersions)
            {
                if (only && !v.IsRelease) continue;
                // Matching is a case-insensitive substring test; entries with a null Id are
                // dropped only when a query is typed.
                if (q.Length > 0 && (v.Id == null || v.Id.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) < 0)) continue;
                filtered.Add(v);
            }
            // Setting ItemsSource to null first makes the ListBox rebuild from the new list
            // object.
            GameVersionList.ItemsSource = null;
            GameVersionList.ItemsSource = filtered;
            // Picks the first filtered entry only when the swap has left nothing selected.
            if (filtered.Count > 0 && GameVersionList.SelectedIndex < 0) GameVersionList.SelectedIndex = 0;
            UpdateStatus();
        }

        private void GameFilter_Changed(object sender, RoutedEventArgs e) { ApplyGameFilter(); }

        private void GameSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { ApplyGameFilter(); }

        /// <summary>
        /// For the vanilla core it clears VanillaResolver's cache before reloading; other cores
        /// just reload.
        /// </summary>
        private async void ReloadGames_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _loading || _animating) return;
            ServerSoftware sw = SoftwareList.SelectedItem as ServerSoftware;
            if (sw != null && string.Equals(sw.Id, "vanilla", StringComparison.OrdinalIgnoreCase)) VanillaResolver.ClearCache();
            await LoadGameVersionsAsync();
        }

        /// <summary>
        /// Works like LoadGameVersionsAsync but for the chosen core and version, and shows the
        /// PbBuild spinner while it runs.
        /// </summary>
        private async System.Threading.Tasks.Task LoadBuildsAsync()
        {
            ServerSoftware sw = SoftwareList.SelectedItem as ServerSoftware;
            VersionEntry ver = GameVersionList.SelectedItem as VersionEntry;
            if (sw == null || ver == null) return;
            int gen = ++_loadGen;
            _loading = true;
            UpdateStep();

            PbBuild.Visibility = Visibility.Visible;
            TxtBuildTarget.Text = sw.Name + " · " + ver.Id;
            TxtBuildHint.Text = "正在获取 " + sw.Name + " " + ver.Id + " 的构建列表 ...";
            BuildList.ItemsSource = null;
            _builds = new List<BuildOption>();

            try
            {
                // Progress<T> posts back to the UI thread. Messages are shown only while this load
                // is still the current generation.
                var progress = new Progress<string>(delegate (string m) { if (gen == _loadGen) TxtBuildHint.Text = m; });
                List<BuildOption> builds = await BuildCatalog.ListAsync(sw, ver.Id, progress);
                if (gen != _loadGen) return;
                _builds = builds;
                BuildList.ItemsSource = _builds;
                if (_builds.Count > 0) BuildList.SelectedIndex = 0;   // 默认选第一个构建
                TxtBuildHint.Text = _builds.Count > 0
                    ? sw.Name + " " + ver.Id + " 共 " + _builds.Count + " 个构建，滚轮可继续浏览"
                    : "该核心没有此游戏版本可用的构建，请返回更换核心或游戏版本";
            }
            catch (Exception ex)
            {
                if (gen != _loadGen) return;
                TxtBuildHint.Text = "获取失败：" + ex.Message;
            }
            finally
            {
                if (gen == _loadGen)
                {
                    PbBuild.Visibility = Visibility.Collapsed;
                    _loading = false;
                    UpdateStep();
                }
            }
        }

        /// <summary>
        /// Invalidates BuildCatalog's entries for the core id so the reload does not reuse earlier
        /// results.
        /// </summary>
        private async void ReloadBuilds_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _loading) return;
            ServerSoftware sw = SoftwareList.SelectedItem as ServerSoftware;
            if (sw != null) BuildCatalog.Invalidate(sw.Id);
            await LoadBuildsAsync();
        }

        #endregion

        #region 步骤 4：Java 与参数

        /// <summary>
        /// Replaces the whole Java list. The first entry is selected only when system-Java mode is
        /// active, so download mode keeps an empty selection.
        /// </summary>
        private async System.Threading.Tasks.Task ReloadJavaAsync()
        {
            TxtStatus.Text = "正在检测本机 Java ...";
            List<JavaInfo> list = await JavaManager.DetectAsync();
            _javas = list;
            JavaList.ItemsSource = null;
            JavaList.ItemsSource = _javas;
            if (_javas.Count > 0 && RbSystemJava.IsChecked == true) JavaList.SelectedIndex = 0;
            TxtStatus.Text = _javas.Count == 0 ? "未检测到系统 Java，可切换为「自动下载 Java」" : "已检测到 " + _javas.Count + " 个 Java";
            UpdateJavaHint();
        }

        private async void RedetectJava_Click(object sender, RoutedEventArgs e)
        {
            await ReloadJavaAsync();
        }

        /// <summary>
        /// Base folder for downloaded Java; each major version gets its own subfolder.
        /// </summary>
        private static string JavaRoot()
        {
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ELTARO", "Java");
        }

        /// <summary>
        /// Choosing a Java entry switches the mode back to system Java, which then runs
        /// JavaChoice_Changed.
        /// </summary>
        private void Java_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (RbSystemJava == null || JavaList == null) return;
            if (JavaList.SelectedItem != null && RbSystemJava.IsChecked != true) RbSystemJava.IsChecked = true;
        }

        /// <summary>两种方式互斥：手动选中 Java → 使用系统 Java；勾选自动下载 → 禁用列表</summary>
        private void JavaChoice_Changed(object sender, RoutedEventArgs e)
        {
            if (JavaList == null || CmbJavaMajor == null || RbDownloadJava == null) return; // 控件尚未初始化
            bool download = RbDownloadJava.IsChecked == true;
            JavaList.IsEnabled = !download;
            CmbJavaMajor.IsEnabled = download;
            if (download) JavaList.SelectedIndex = -1;
            else if (_javas.Count > 0 && JavaList.SelectedIndex < 0) JavaList.SelectedIndex = 0;
            UpdateJavaHint();
        }

        private void JavaMajor_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateJavaHint();
        }

        private void UpdateJavaHint()
        {
            // The shown path is built as JavaRoot plus the selected major, the same way
            // RunDownloadAsync builds javaDir.
            if (TxtJavaPath == null || RbDownloadJava == null) return;
            TxtJavaPath.Text = RbDownloadJava.IsChecked == true
                ? "下载位置：" + System.IO.Path.Combine(JavaRoot(), SelectedMajor().ToString()) + "（只对这个服务器生效）"
                : "使用上方选中的系统 Java；自动下载选项已停用。";
        }

        /// <summary>按 Minecraft 版本推荐的最低 Java 大版本</summary>
        private static int GuessJavaMajor(string mcVersion)
        {
            return ELTARO.Services.JavaManager.SuggestedMajor(mcVersion);
        }

        /// <summary>默认选一个满足要求的 Java；没有合适的则切换为自动下载</summary>
        private void SuggestJava()
        {
            VersionEntry ver = GameVersionList.SelectedItem as VersionEntry;
            int need = GuessJavaMajor(ver != null ? ver.Id : null);

            int best = -1;
            for (int i = 0; i < _javas.Count; i++)
            {
                if (_javas[i].Major >= need) { best = i; break; }
            }
            if (best >= 0 && !string.IsNullOrEmpty(_javas[best].Path))
            {
                RbSystemJava.IsChecked = true;
                JavaList.SelectedIndex = best;
            }
            else
            {
                RbDownloadJava.IsChecked = true;
                // If no combo item reads "Java <need>", the combo keeps its current choice.
                SelectMajorItem(need);
            }
            UpdateJavaHint();
        }

        /// <summary>
        /// Matches by exact content text, so items must read "Java &lt;number&gt;".
        /// </summary>
        private void SelectMajorItem(int major)
        {
            foreach (object item in CmbJavaMajor.Items)
            {
                ComboBoxItem cbi = item as ComboBoxItem;
                if (cbi != null && Convert.ToString(cbi.Content) == "Java " + major)
                {
                    CmbJavaMajor.SelectedItem = cbi;
                    return;
                }
            }
        }

        /// <summary>
        /// Strips "Java " and parses the rest, so "Java 21" gives 21. With no selection or text
        /// that will not parse, it falls back to 17.
        /// </summary>
        private int SelectedMajor()
        {
            ComboBoxItem item = CmbJavaMajor.SelectedItem as ComboBoxItem;
            if (item == null) return 17;
            string s = Convert.ToString(item.Content).Replace("Java ", "").Trim();
            int m;
            return int.TryParse(s, out m) ? m : 17;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure with one dialog. Port must be 1 to
        /// 65535, minimum memory at least 512 MB and maximum memory not below minimum, so min 1024
        /// with max 512 is rejected. The Java selection is checked only in system-Java mode.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ValidateStep4Async()
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                await AppDialog.AlertAsync(this, "信息不完整", "请填写服务器名称。", "知道了");
                return false;
            }
            if (string.IsNullOrWhiteSpace(TxtDir.Text))
            {
                await AppDialog.AlertAsync(this, "信息不完整", "请选择服务器文件夹。", "知道了");
                return false;
            }
            int port;
            if (!int.TryParse(TxtPort.Text.Trim(), out port) || port < 1 || port > 65535)
            {
                await AppDialog.AlertAsync(this, "端口无效", "端口需要是 1~65535 之间的数字。", "知道了");
                return false;
            }
            int min;
            if (!int.TryParse(TxtMinMem.Text.Trim(), out min) || min < 512)
            {
                await AppDialog.AlertAsync(this, "内存无效", "最小内存至少为 512 MB。", "知道了");
                return false;
            }
            int max;
            if (!int.TryParse(TxtMaxMem.Text.Trim(), out max) || max < min)
            {
                await AppDialog.AlertAsync(this, "内存无效", "最大内存不能小于最小内存。", "知道了");
                return false;
            }
            if (ChkEula.IsChecked != true)
            {
                await AppDialog.AlertAsync(this, "未同意 EULA", "请先勾选同意 Minecraft 最终用户许可协议（EULA）。", "知道了");
                return false;
            }
            if (RbDownloadJava.IsChecked != true)
            {
                if (JavaList.SelectedItem == null)
                {
                    await AppDialog.AlertAsync(this, "未选择 Java",
                        _javas.Count == 0 ? "没有检测到系统 Java，请选择「自动下载 Java」。" : "请选择一个系统 Java，或选择「自动下载 Java」。", "知道了");
                    return false;
                }
            }
            return true;
        }

        #endregion

        /// <summary>执行下载：Java → 获取下载计划 → 服务端 → 写配置 → 保存记录。固定停在第 5 步不再自动关闭。</summary>
        private async System.Threading.Tasks.Task RunDownloadAsync()
        {
            _busy = true;
            UpdateStep();
            _log.Clear();
            _cts = new CancellationTokenSource();
            TxtSpeed.Text = "";
            // Disabled explicitly in addition to the _busy check inside UpdateStep.
            BtnNext.IsEnabled = false;

            ServerSoftware sw = SoftwareList.SelectedItem as ServerSoftware;
            VersionEntry ver = GameVersionList.SelectedItem as VersionEntry;
            BuildOption build = BuildList.SelectedItem as BuildOption;

            // Progress<T> 在创建时捕获 UI 线程的 SynchronizationContext，
            // 回调里可直接操作 ObservableCollection 与进度条。
            IProgress<string> logProgress = new Progress<string>(delegate (string msg)
            {
                _log.Add(msg);
                // Drops the oldest line once the log goes past 500 entries.
                if (_log.Count > 500) _log.RemoveAt(0);
                if (_log.Count > 0) LogList.ScrollIntoView(_log[_log.Count - 1]);
            });
            // 下载 Java 是一个大文件，单独显示进度：Java 占 0~35%，服务端占 35~100%
            IProgress<double> javaProgress = new Progress<double>(delegate (double p)
            {
                // Values are fractions from 0 to 1; a Java progress of 0.2 becomes 0.07 overall,
                // shown as "7%".
                double all = 0.35 * Clamp01(p);
                PbDownload.Value = all;
                TxtDownloadPct.Text = Math.Round(all * 100).ToString() + "%";
            });
            IProgress<double> jarProgress = new Progress<double>(delegate (double p)
            {
                // A server progress of 0.4 maps to 0.35 + 0.26 = 0.61 overall, shown as "61%".
                double all = 0.35 + 0.65 * Clamp01(p);
                PbDownload.Value = all;
                TxtDownloadPct.Text = Math.Round(all * 100).ToString() + "%";
            });
            IProgress<DlProgress> speedProgress = new Progress<DlProgress>(delegate (DlProgress p)
            {
                // A speed of zero or less clears the text; other values go through Web.Human with
                // "/s" appended.
                TxtSpeed.Text = p.Speed > 0 ? Web.Human((long)p.Speed) + "/s" : "";
            });

            PbDownload.Value = 0;
            TxtDownloadPct.Text = "0%";
            TxtDownloadTitle.Text = "正在准备 " + sw.Name + " " + ver.Id + " " + build.Label + " ...";
            // Stays null unless every step succeeds; after the finally block it decides whether to
            // open ServerWindow.
            ServerInstance created = null;

            try
            {
                ServerInstance inst = new ServerInstance
                {
                    Name = TxtName.Text.Trim(),
                    Directory = TxtDir.Text.Trim(),
                    SoftwareId = sw.Id,
                    SoftwareName = sw.Name,
                    McVersion = ver.Id,
                    LoaderVersion = (sw.Id == "fabric" || sw.Id == "forge" || sw.Id == "neoforge" || sw.Id == "arclight") ? build.Id : null,
                    Port = int.Parse(TxtPort.Text.Trim()),
                    MinMemoryMb = int.Parse(TxtMinMem.Text.Trim()),
                    MaxMemoryMb = int.Parse(TxtMaxMem.Text.Trim()),
                    JvmArgs = TxtJvmArgs.Text.Trim()
                };
                // CreateDirectory also succeeds when the folder already exists, so a retry into
                // the same directory does not fail here.
                System.IO.Directory.CreateDirectory(inst.Directory);

                // 1) Java：自动模式下载到程序目录下的 ELTARO/Java/<版本>，只给这台服务器使用
                if (RbDownloadJava.IsChecked == true)
                {
                    int major = SelectedMajor();
                    TxtDownloadTitle.Text = "正在下载 Java " + major + " ...";
                    string javaDir = System.IO.Path.Combine(JavaRoot(), major.ToString());
                    // The returned executable path becomes the instance's JavaPath.
                    string javaExe = await JavaManager.DownloadJreAsync(major, javaDir, javaProgress, logProgress, _cts.Token, speedProgress);
                    inst.JavaPath = javaExe;
                    TxtSpeed.Text = "";
                    logProgress.Report("本服务器将使用自动下载的 Java " + major);
                }
                else
                {
                    JavaInfo info = JavaList.SelectedItem as JavaInfo;
                    if (info == null) throw new InvalidOperationException("没有可用的系统 Java。");
                    inst.JavaPath = info.Path;
                    // Reporting 1 moves the bar to 35% so the server download starts from the same
                    // offset as in download mode.
                    javaProgress.Report(1);
                }

                // 2) 真实下载计划（解析器在这里访问网络得到 URL/文件名）
                TxtDownloadTitle.Text = "正在下载 " + sw.Name + " " + ver.Id + " ...";
                DownloadPlan plan = await BuildCatalog.PlanAsync(sw, ver, build, logProgress);

                // 3) 执行计划（带速度与进度）
                await Downloader.ExecuteAsync(plan, inst.Directory, inst, jarProgress, logProgress, _cts.Token, speedProgress);

                // 4) 服务端属性与 EULA
                logProgress.Report("正在写入 server.properties / eula.txt ...");
                // Ensures a default properties file exists before it is opened and edited.
                PropertiesFile.EnsureDefault(inst.Directory);
                PropertiesFile props = new PropertiesFile(inst.PropertiesPath);
                props.Set("server-port", inst.Port.ToString());
                props.Set("motd", inst.Name);
                // EULA 只有用户勾选后才写入
                if (ChkEula.IsChecked == true) PropertiesFile.AcceptEula(inst.Directory);

                // 5) 保存到服务器列表
                ServerStore.AddOrUpdate(inst);
                // Records the instance for the static LastCreated property.
                StoreLast(inst);
                created = inst;

                // Set only after saving, so the Next button offers the server list only for a
                // stored server.
                _completed = true;
                PbDownload.Value = 1;
                TxtDownloadPct.Text = "100%";
                TxtSpeed.Text = "";
                TxtDownloadTitle.Text = "创建完成 ✓  可以再创建一个，或查看服务器列表";
                logProgress.Report("服务器已保存到列表：" + inst.Name);
                // 留在第 5 步：可点「再创建一个」或「查看服务器列表」
            }
            catch (OperationCanceledException)
            {
                // A cancel only logs and updates the title; other errors also show a dialog.
                _completed = false;
                TxtDownloadTitle.Text = "已取消 · 可以点「重试下载」继续";
                logProgress.Report("用户取消了操作。");
            }
            catch (Exception ex)
            {
                _completed = false;
                TxtDownloadTitle.Text = "下载失败 · 可以点「重试下载」";
                logProgress.Report("错误：" + ex.Message + (ex.InnerException != null ? "（" + ex.InnerException.Message + "）" : ""));
                await AppDialog.AlertAsync(this, "创建服务器失败", ex.Message, "知道了");
            }
            finally
            {
                // Runs whatever the outcome, so buttons return and a retry is possible.
                _busy = false;
                UpdateStep();
            }

            // 勾选「创建完成后自动启动」时打开独立的服务器窗口
            if (created != null && ChkStartAfter.IsChecked == true)
            {
                // Opened after the finally block so the wizard is already idle when the window
                // appears.
                ServerWindow win = new ServerWindow(created, true);
                if (MainWindow.Current != null) win.Owner = MainWindow.Current;
                win.Show();
            }
        }

        private static double Clamp01(double v)
        {
            // Keeps out-of-range progress values inside the bar; for example, 1.2 becomes 1 and
            // -0.1 becomes 0.
            if (v < 0) return 0;
            if (v > 1) return 1;
            return v;
        }

        private static void StoreLast(ServerInstance inst)
        {
            _lastCreated = inst;
        }

        #region 其他交互

        /// <summary>
        /// Checking or unchecking EULA changes whether Next is enabled on step 4; the null check
        /// covers events raised while the XAML is still loading.
        /// </summary>
        private void Eula_Changed(object sender, RoutedEventArgs e)
        {
            if (BtnNext == null) return;
            UpdateStep();
        }

        /// <summary>
        /// Opens the link through the shell's default handler and marks the event handled.
        /// </summary>
        private async void Eula_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                { UseShellExecute = true });
            }
            catch (Exception ex) { await AppDialog.AlertAsync(this, "无法打开链接", ex.Message, "知道了"); }
            e.Handled = true;
        }

        private void BrowseDir_Click(object sender, RoutedEventArgs e)
        {
            WinForms.FolderBrowserDialog dlg = new WinForms.FolderBrowserDialog();
            dlg.Description = "选择服务器文件存放位置";
            // The path changes only when the dialog returns OK.
            if (dlg.ShowDialog() == WinForms.DialogResult.OK) TxtDir.Text = dlg.SelectedPath;
        }

        /// <summary>
        /// Skips the wizard: Importer builds an instance from the chosen jar, and it is saved right
        /// away. Any warning is shown before the app goes to the launch page; errors go to a
        /// dialog.
        /// </summary>
        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "选择服务端 jar 文件";
            dlg.Filter = "Minecraft 服务端 (*.jar)|*.jar|所有文件 (*.*)|*.*";
            dlg.CheckFileExists = true;
            if (dlg.ShowDialog() != true) return;
            try
            {
                string warning;
                ServerInstance inst = Importer.FromJar(dlg.FileName, out warning);
                ServerStore.AddOrUpdate(inst);
                if (!string.IsNullOrEmpty(warning)) await AppDialog.AlertAsync(this, "导入提示", warning, "知道了");
                if (MainWindow.Current != null) MainWindow.Current.NavigateTo("launch");
            }
            catch (Exception ex) { await AppDialog.AlertAsync(this, "导入失败", ex.Message, "知道了"); }
        }

        #endregion
    }
}
