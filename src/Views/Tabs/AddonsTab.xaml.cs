/*
 * Holds the addons tab's state, builds its filter drop-downs and runs the debounced search across
 * Modrinth and CurseForge, switching between the store and installed views. _plugin chooses
 * between plugins and mods and drives the folder, loader list and search kind. _suppressFilter and
 * _suppressPick mute handlers while the code sets controls itself. _searchGen and _detailGen let
 * only the latest async call update the UI. Typing restarts a 650 ms timer, while Enter and the
 * search button search at once. The first Loaded sets the kind, reads installed files, fills the
 * filters and runs the initial search.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO.Views.Tabs
{
    /// <summary>插件 / 模组：搜索 / 筛选 / 详情 / 多源下载 / 批量下载 + 已安装管理</summary>
    public partial class AddonsTab : UserControl
    {
        /// <summary>
        /// These labels are both visible drop-down items and sentinels: VersionFilter maps
        /// AllVersions back to null.
        /// </summary>
        const string AllVersions = "全部版本";
        const string AllLoaders = "全部加载器";

        /// <summary>
        /// Loader tags offered per kind; BuildLoaderOptions matches them, ignoring case, against
        /// the instance's loader to preselect one.
        /// </summary>
        static readonly string[] PluginLoaders = { "paper", "purpur", "spigot", "folia", "velocity", "waterfall" };
        static readonly string[] ModLoaders = { "fabric", "forge", "neoforge", "quilt" };

        /// <summary>接口拿不到版本列表时的保底，放最新的</summary>
        static readonly string[] FallbackVersions =
        {
            "1.21.4", "1.21.3", "1.21.1", "1.21",
            "1.20.6", "1.20.4", "1.20.2", "1.20.1",
            "1.19.4", "1.19.2",
            "1.18.2", "1.17.1", "1.16.5", "1.15.2", "1.14.4", "1.12.2", "1.8.9", "1.7.10"
        };

        readonly ServerInstance _inst;
        readonly ServerRunner _runner;
        readonly ObservableCollection<ModEntry> _results = new ObservableCollection<ModEntry>();
        readonly ObservableCollection<AddonFile> _installed = new ObservableCollection<AddonFile>();
        readonly ObservableCollection<ModVersion> _versions = new ObservableCollection<ModVersion>();
        readonly DispatcherTimer _debounce;
        /// <summary>
        /// Token source of the newest search; each new search cancels the previous one.
        /// </summary>
        CancellationTokenSource _cts;
        CancellationTokenSource _detailCts;
        /// <summary>
        /// True means plugins; Kind_Changed sets it from CmbKind index 0.
        /// </summary>
        bool _plugin = true;
        /// <summary>
        /// Set while the version or loader combos are rebuilt, so Filter_Changed ignores those
        /// programmatic changes.
        /// </summary>
        bool _suppressFilter;
        bool _suppressPick;
        /// <summary>
        /// Title of the most recently queued or progressing job, appended to the queue status line.
        /// </summary>
        string _statusTitle;
        int _searchGen;
        int _detailGen;
        ModEntry _detailEntry;
        ModProject _detailProject;
        /// <summary>
        /// _jobs holds the current batch until every job is done, and _jobKeys holds the keys of
        /// jobs not yet finished.
        /// </summary>
        readonly List<InstallJob> _jobs = new List<InstallJob>();
        readonly HashSet<string> _jobKeys = new HashSet<string>();
        readonly List<string> _jobFailures = new List<string>();
        /// <summary>
        /// Three slots: at most three installs download at the same time.
        /// </summary>
        readonly SemaphoreSlim _installGate = new SemaphoreSlim(3);

        /// <summary>
        /// A job has either Entry (installed from the result list) or Project and Version (from the
        /// detail panel); StartJobAsync branches on Version.
        /// </summary>
        sealed class InstallJob
        {
            public string Key;
            public ModEntry Entry;
            public ModProject Project;
            public ModVersion Version;
            public string Title;
            public double Fraction;
            public bool Done;
        }

        /// <summary>Modrinth loaders 值 → 显示名</summary>
        static string DisplayLoader(string id)
        {
            // A null id becomes an empty string for the switch. Unknown ids are returned as given,
            // so null still returns null.
            switch ((id ?? "").ToLowerInvariant())
            {
                case "paper": return "Paper";
                case "purpur": return "Purpur";
                case "spigot": return "Spigot";
                case "folia": return "Folia";
                case "velocity": return "Velocity";
                case "waterfall": return "Waterfall";
                case "fabric": return "Fabric";
                case "forge": return "Forge";
                case "neoforge": return "NeoForge";
                case "quilt": return "Quilt";
                default: return id;
            }
        }

        public AddonsTab(ServerInstance inst, ServerRunner runner)
        {
            InitializeComponent();
            _inst = inst;
            _runner = runner;
            ResultList.ItemsSource = _results;
            InstalledList.ItemsSource = _installed;
            DetailVersionList.ItemsSource = _versions;

            // The Tick handler stops the timer first, so each burst of input triggers one search.
            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
            _debounce.Tick += async (s, e) => { _debounce.Stop(); await RunSearchAsync(reset: true); };
            // Every keystroke restarts the timer: typing five letters 200 ms apart searches once,
            // 650 ms after the last.
            TxtSearch.TextChanged += (s, e) => { UpdateWatermark(); QueueSearch(); };
            TxtSearch.GotKeyboardFocus += (s, e) => UpdateWatermark();
            TxtSearch.LostKeyboardFocus += (s, e) => UpdateWatermark();

            // Kind and installed list come first; the version list is awaited before the first
            // search so that search already uses the server's version as filter. The filters are
            // set up on the first Loaded only, so a later one keeps what the user chose.
            Loaded += async (s, e) =>
            {
                ApplyKind();
                RefreshInstalled();
                // The version combo is empty only on the first Loaded, so later loads keep the
                // user's filters.
                if (CmbVersion.Items.Count == 0)
                {
                    BuildLoaderOptions();
                    await LoadVersionOptionsAsync();
                }
                // A later Loaded with results present keeps them instead of searching again.
                if (_results.Count == 0) await RunSearchAsync(reset: true);
                UpdateWatermark();
                UpdateBatchUi();
                UiKit.FadeSlideInY(this, 14, 340);
            };
        }

        string McVersion => _inst.McVersion;

        /// <summary>版本下拉里的筛选值（选「全部版本」或空 → null）</summary>
        string VersionFilter()
            => CmbVersion == null ? null : (CmbVersion.SelectedItem as string is { Length: > 0 } v && v != AllVersions ? v : null);

        /// <summary>加载器下拉里的筛选值（「全部加载器」项的 Tag 为 null）</summary>
        string LoaderFilter()
            => CmbLoader == null ? null : (CmbLoader.SelectedItem as ComboBoxItem)?.Tag as string;

        string SourceFilter()
        {
            // A missing combo, a missing item or an empty Tag all mean searching every source.
            if (CmbSource == null) return "all";
            string tag = (CmbSource.SelectedItem as ComboBoxItem)?.Tag as string;
            return string.IsNullOrEmpty(tag) ? "all" : tag;
        }

        void UpdateWatermark()
        {
            if (TxtSearch == null || TxtWatermark == null) return;
            bool empty = string.IsNullOrEmpty(TxtSearch.Text);
            // The watermark shows only for an empty, unfocused box, and its text is refreshed only
            // in that case.
            TxtWatermark.Visibility = empty && !TxtSearch.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
            if (!empty || TxtSearch.IsKeyboardFocusWithin) return;
            string src = SourceFilter();
            TxtWatermark.Text = src == "curseforge" ? "搜索 CurseForge ..." : src == "modrinth" ? "搜索 Modrinth ..." : "搜索 Modrinth / CurseForge ...";
        }

        void ApplyKind()
        {
            if (TxtTarget == null || TxtFilter == null || TxtHint == null || TxtStatus == null) return;
            // An unsupported kind only produces a status note; searching and installing are not
            // blocked here.
            bool supported = _plugin ? ServerSoftware.SupportsPlugin(_inst.SoftwareId) : ServerSoftware.SupportsMod(_inst.SoftwareId);
            TxtTarget.Text = _plugin ? "plugins" : "mods";
            UpdateFilterChips();
            TxtHint.Text = _plugin ? $"当前服务端 {_inst.SoftwareName} 的插件目录：plugins" : $"当前服务端 {_inst.SoftwareName} 的模组目录：mods";
            if (!supported)
                TxtStatus.Text = _plugin ? "当前核心不支持插件（模组端请切换为「模组」）"
                                         : "当前核心不支持模组（插件端请切换为「插件」）";
        }

        void UpdateFilterChips()
        {
            if (TxtFilter == null) return;
            var loader = LoaderFilter();
            var v = VersionFilter() ?? AllVersions;
            // For example "1.20.1 · Fabric", or both "all" labels when no filter is set.
            TxtFilter.Text = $"{v} · {(loader == null ? AllLoaders : DisplayLoader(loader))}";
        }

        // ─────────── 商店 / 已安装切换 ───────────

        void Seg_Checked(object sender, RoutedEventArgs e)
        {
            // Guards against checks that fire before all named elements are assigned.
            if (PanelInstalled == null || ResultList == null || SegStore == null) return;
            bool store = SegStore.IsChecked == true;
            if (FilterBar != null) FilterBar.Visibility = store ? Visibility.Visible : Visibility.Collapsed;
            // In the store, the batch bar and results appear only while no detail is open;
            // otherwise the detail keeps the space.
            if (PanelBatch != null) PanelBatch.Visibility = store && PanelDetail.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            ResultList.Visibility = store && PanelDetail.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            PanelInstalled.Visibility = store ? Visibility.Collapsed : Visibility.Visible;
            if (store)
            {
                if (PanelDetail.Visibility == Visibility.Visible)
                    UiKit.FadeSlideIn(PanelDetail, 14, 240);
                else
                {
                    UiKit.FadeSlideIn(ResultList, 14, 240);
                    // IsLoaded keeps the initial check from queueing a search; the Loaded handler
                    // runs the first one itself.
                    if (IsLoaded) QueueSearch();
                }
            }
            else
            {
                // Closing while the store is unchecked leaves all store panels hidden.
                CloseDetail(animate: false);
                RefreshInstalled();
                UiKit.FadeSlideIn(PanelInstalled, 14, 240);
            }
        }

        // 插件 / 模组 切换
        void Kind_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (CmbKind == null || TxtTarget == null || InstalledList == null || _inst == null) return;
            _plugin = CmbKind.SelectedIndex == 0;
            ApplyKind();
            // Loaders are rebuilt for the new kind and stale results cleared before the debounced
            // search refills them.
            BuildLoaderOptions();
            RefreshInstalled();
            CloseDetail(animate: false);
            _results.Clear();
            QueueSearch();
        }

        async Task LoadVersionOptionsAsync()
        {
            var versions = new List<string>();
            try
            {
                // Only release entries with an id are kept. Any failure, or an empty list, falls
                // back to FallbackVersions.
                var manifest = await VanillaResolver.VersionsAsync();
                foreach (var v in manifest) if (v.IsRelease && !string.IsNullOrEmpty(v.Id)) versions.Add(v.Id);
            }
            catch { }
            if (versions.Count == 0) versions.AddRange(FallbackVersions);

            // 服务端当前版本若是预发布版，保证能选中
            string serverVersion = McVersion;
            // A server version absent from the list, such as a snapshot, is put first so it can
            // still be selected.
            if (!string.IsNullOrEmpty(serverVersion) && !versions.Contains(serverVersion))
                versions.Insert(0, serverVersion);

            // The clear and refill would otherwise fire Filter_Changed and start searches.
            _suppressFilter = true;
            try
            {
                CmbVersion.Items.Clear();
                CmbVersion.Items.Add(AllVersions);
                foreach (var v in versions) CmbVersion.Items.Add(v);
                // Selects the server version, or index 0 ("all versions") when the server has
                // none; the -1 check covers a missing match.
                int index = string.IsNullOrEmpty(serverVersion) ? 0 : CmbVersion.Items.IndexOf(serverVersion);
                CmbVersion.SelectedIndex = index >= 0 ? index : 0;
            }
            finally { _suppressFilter = false; }
            UpdateFilterChips();
        }

        void BuildLoaderOptions()
        {
            // 加载器选项（下拉第一项=不限，再跟当前类型可用的加载器）
            if (CmbLoader == null || _inst == null) return;
            // Preselects the instance's own loader; a loader that is empty or not in the list
            // leaves "all loaders" selected.
            string selfLoader = ModrinthClient.LoaderFor(_inst, _plugin);
            var available = _plugin ? PluginLoaders : ModLoaders;

            _suppressFilter = true;
            try
            {
                CmbLoader.Items.Clear();
                CmbLoader.Items.Add(new ComboBoxItem { Content = AllLoaders, Tag = null });
                foreach (var l in available) CmbLoader.Items.Add(new ComboBoxItem { Content = DisplayLoader(l), Tag = l });
                int index = 0;
                if (!string.IsNullOrEmpty(selfLoader))
                {
                    for (int i = 0; i < CmbLoader.Items.Count; i++)
                    {
                        if (CmbLoader.Items[i] is ComboBoxItem item &&
                            string.Equals(item.Tag as string, selfLoader, StringComparison.OrdinalIgnoreCase))
                        { index = i; break; }
                    }
                }
                CmbLoader.SelectedIndex = index;
            }
            finally { _suppressFilter = false; }
            UpdateFilterChips();
        }

        async void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made by the rebuild methods and those fired before the constructor
            // set _inst.
            if (_suppressFilter || _inst == null) return;
            UpdateWatermark();
            UpdateFilterChips();

            // 搜索中 → 重新搜索；详情中 → 按新筛选刷新版本列表（不关闭详情）
            if (SegStore.IsChecked != true) return;
            // An open detail keeps showing and refreshes its version list under the new filters
            // instead of searching.
            if (PanelDetail.Visibility == Visibility.Visible)
            {
                if (_detailProject != null) await RefreshDetailVersionsAsync();
            }
            else QueueSearch();
        }

        // ─────────── 搜索 ───────────

        void QueueSearch()
        {
            if (_debounce == null) return;
            _debounce.Stop();
            _debounce.Start();
        }

        async void Search_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter skips the debounce and searches at once.
            if (e.Key != Key.Return) return;
            _debounce.Stop();
            await RunSearchAsync(reset: true);
        }

        async void Search_Click(object sender, RoutedEventArgs e)
        {
            if (_debounce != null) _debounce.Stop();
            // A button search closes the detail so the new results are visible.
            if (PanelDetail.Visibility == Visibility.Visible) CloseDetail(animate: true);
            await RunSearchAsync(reset: true);
        }

        async Task RunSearchAsync(bool reset)
        {
            if (_inst == null) return;
            // Cancelling makes the older search throw OperationCanceledException; its generation
            // no longer matches, so it changes no UI.
            if (_cts != null)
            {
                try { _cts.Cancel(); } catch { }
            }
            var cts = _cts = new CancellationTokenSource();
            int gen = ++_searchGen;
            BtnSearch.IsEnabled = false;
            string source = SourceFilter();
            string query = (TxtSearch.Text ?? "").Trim();
            string mc = VersionFilter();
            string loader = LoaderFilter();
            TxtStatus.Text = source == "curseforge" ? "正在向 CurseForge 搜索 ..."
                : source == "modrinth" ? "正在向 Modrinth 搜索 ..."
                : "正在向 Modrinth / CurseForge 搜索 ...";
            var merged = new List<ModEntry>();
            int modrinthCount = 0, cfCount = 0;
            Exception modrinthError = null;
            string cfError = null;
            try
            {
                // Both source requests start before either is awaited, so they run concurrently.
                var modrinthTask = source == "curseforge" ? null
                    : ModrinthClient.SearchAsync(query, _plugin, mc, loader, cts.Token);
                var cfTask = source == "modrinth" ? null
                    : CurseForgeClient.SearchAsync(query, _plugin, mc, loader, cts.Token);
                if (modrinthTask != null)
                {
                    try
                    {
                        var r = await modrinthTask;
                        modrinthCount = r.Count;
                        merged.AddRange(r);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { modrinthError = ex; }
                }
                if (cfTask != null)
                {
                    try
                    {
                        var r = await cfTask;
                        cfCount = r.Count;
                        merged.AddRange(r);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { cfError = ex.Message; }
                }
                // A newer search has started; only that one may fill the list.
                if (gen != _searchGen) return;

                // Modrinth + CurseForge 合并后按下载量排序
                merged.Sort((a, b) => b.Downloads.CompareTo(a.Downloads));
                _results.Clear();
                foreach (var r in merged) _results.Add(r);
                // Resets select-all for the new list without triggering SelectAll_Changed.
                _suppressPick = true;
                ChkAll.IsChecked = false;
                _suppressPick = false;
                UpdateBatchUi();
                if (merged.Count == 0)
                {
                    // A Modrinth error is named first. A CurseForge error is named only when
                    // CurseForge was the sole source, so with all sources, Modrinth empty and
                    // CurseForge failing, the "no results" text shows.
                    TxtStatus.Text = modrinthError != null ? "搜索失败：" + modrinthError.Message
                        : cfError != null && source == "curseforge" ? "CurseForge 搜索失败：" + cfError
                        : "没有找到结果，试试调整筛选或换个关键词";
                }
                else
                {
                    var parts = new List<string>();
                    if (modrinthTask != null) parts.Add("Modrinth " + modrinthCount);
                    if (cfTask != null) parts.Add("CurseForge " + cfCount);
                    var notes = new List<string>();
                    if (modrinthError != null) notes.Add("Modrinth 不可用");
                    if (cfError != null) notes.Add("CurseForge 不可用");
                    // For example "找到 25 个结果（Modrinth 20 · CurseForge 5）", plus a note for each
                    // source that failed.
                    TxtStatus.Text = $"找到 {merged.Count} 个结果（{string.Join(" · ", parts)}）"
                        + (notes.Count > 0 ? "，" + string.Join("，", notes) : "");
                }
                if (reset) UiKit.FadeSlideInY(ResultList, 10, 260);
            }
            catch (OperationCanceledException) { if (gen == _searchGen) TxtStatus.Text = "已取消"; }
            catch (Exception ex) { if (gen == _searchGen) TxtStatus.Text = "搜索失败：" + ex.Message; }
            finally { if (gen == _searchGen) BtnSearch.IsEnabled = true; }
        }
    }
}
