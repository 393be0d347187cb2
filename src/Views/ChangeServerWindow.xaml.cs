/*
 * Switches an existing server instance to a different core and version. Picking a core fetches
 * that core's version list through FetchAsync, which chooses a resolver by core id. Confirming
 * resolves a download plan, deletes the old core artifacts from the instance directory, downloads
 * the new core into it, then updates and saves the instance. Status text goes into a bounded log
 * list through Append. The _busy flag shared by Confirm_Click and Cancel_Click stops a change from
 * being started twice or the window being closed while one runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO.Views
{
    /// <summary>更换另一个服务端核心：先选 目标核心 + 版本，再自动删除原目录中的旧核心文件 ...</summary>
    public partial class ChangeServerWindow : Window
    {
        /// <summary>
        /// The instance being edited; its core fields are overwritten only after a change succeeds.
        /// </summary>
        private readonly ServerInstance _inst;
        /// <summary>
        /// Bound to LogList in the constructor, so each Append shows up in the window.
        /// </summary>
        private readonly ObservableCollection<string> _log = new ObservableCollection<string>();
        /// <summary>
        /// True from the start of an accepted change until it finishes or fails.
        /// </summary>
        private bool _busy;

        public ChangeServerWindow(ServerInstance inst)
        {
            InitializeComponent();
            WindowEffects.Attach(this);
            _inst = inst;
            LogList.ItemsSource = _log;

            TxtCurrent.Text = "当前：" + inst.SoftwareName + "  ·  Minecraft " + inst.McVersion
                              + (string.IsNullOrEmpty(inst.LoaderVersion) ? "" : "  ·  " + inst.LoaderVersion);

            // Preselects the instance's current core when its id is in the list; otherwise the
            // entry at index 1 is chosen.
            CmbCore.ItemsSource = ServerSoftware.All;
            for (int i = 0; i < ServerSoftware.All.Count; i++)
                if (ServerSoftware.All[i].Id == inst.SoftwareId)
                {
                    CmbCore.SelectedIndex = i;
                    break;
                }
            if (CmbCore.SelectedIndex < 0) CmbCore.SelectedIndex = 1;
        }

        /// <summary>
        /// Runs on each core selection change. It resets the version list and disables Confirm
        /// until a fetch for the selected core succeeds.
        /// </summary>
        private async void Core_Changed(object sender, SelectionChangedEventArgs e)
        {
            var sw = CmbCore.SelectedItem as ServerSoftware;
            if (sw == null) return;
            TxtHint.Text = sw.Summary + "\n是否支持插件：" + sw.PluginTag + "    是否支持模组：" + sw.ModTag;

            CmbVersion.ItemsSource = null;
            _log.Clear();
            Append("正在获取 " + sw.Name + " 的版本列表 ...");
            BtnConfirm.IsEnabled = false;

            try
            {
                // Each core change starts a fresh fetch; if the user switches core again before
                // one finishes, the earlier core's result is dropped when it comes in.
                var list = await FetchAsync(sw);
                if (CmbCore.SelectedItem != sw) return;
                CmbVersion.ItemsSource = list;
                if (list.Count > 0)
                {
                    for (int i = 0; i < list.Count; i++)
                        if (list[i].Id == _inst.McVersion)
                        {
                            CmbVersion.SelectedIndex = i;
                            break;
                        }
                    // Prefers the instance's current Minecraft version, falling back to the first
                    // entry. For example, an instance on 1.20.1 keeps 1.20.1 when the new core
                    // lists it.
                    if (CmbVersion.SelectedIndex < 0) CmbVersion.SelectedIndex = 0;
                }
                Append("共 " + list.Count + " 个版本");
                // Confirm stays disabled for an empty list, so a change always has a version to
                // install.
                BtnConfirm.IsEnabled = list.Count > 0;
            }
            catch (Exception ex)
            {
                // Errors from a core that is no longer selected are dropped, like stale results.
                if (CmbCore.SelectedItem == sw) Append("获取失败：" + ex.Message);
            }
        }

        // 按类型分派：Paper 特有版本用 PaperResolver、社区核心用各自 Resolver，
        // Vanilla / Fabric / Forge / NeoForge 用各自的 Resolver
        private static async System.Threading.Tasks.Task<List<VersionEntry>> FetchAsync(ServerSoftware sw)
        {
            // Matching ignores case, and a null id becomes an empty string. Any unlisted id
            // reaches default and throws; Core_Changed catches this and logs it.
            switch ((sw.Id ?? "").ToLowerInvariant())
            {
                case "vanilla":
                    return await VanillaResolver.VersionsAsync();
                case "paper":
                    return await PaperResolver.VersionsAsync("paper");
                case "folia":
                    return await PaperResolver.VersionsAsync("folia");
                case "velocity":
                    return await PaperResolver.VersionsAsync("velocity");
                case "waterfall":
                    return await PaperResolver.VersionsAsync("waterfall");
                case "leaves":
                    return await LeavesResolver.VersionsAsync();
                case "purpur":
                    return await PurpurResolver.VersionsAsync();
                case "spigot":
                    return await SpigotResolver.VersionsAsync();
                case "fabric":
                    return await FabricResolver.VersionsAsync();
                case "forge":
                    return await ForgeResolver.VersionsAsync("forge");
                case "neoforge":
                    return await ForgeResolver.VersionsAsync("neoforge");
                case "arclight":
                    return await ArclightResolver.VersionsAsync();
                default:
                    throw new NotSupportedException(sw.Id);
            }
        }

        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a change is running.
            if (_busy) return;
            var sw = CmbCore.SelectedItem as ServerSoftware;
            var ver = CmbVersion.SelectedItem as VersionEntry;
            if (sw == null || ver == null)
            {
                await AppDialog.AlertAsync(this, "更换服务端", "请选择核心与版本。", "知道了");
                return;
            }

            bool confirm = await AppDialog.ConfirmAsync(this, "更换服务端",
                "将把服务器切换到 " + sw.Name + " " + ver.Id + "。\n\n"
                + "旧的服务端核心文件（jar、libraries 等）会被删除；\n"
                + "世界、插件、模组与配置文件都会保留。\n\n确定继续吗？",
                "开始更换", "取消", false);
            if (!confirm) return;

            _busy = true;
            BtnConfirm.IsEnabled = false;
            Pb.Value = 0;
            // Progress<T> posts its callbacks to the context it was created on, so the download
            // can report to the log and bar from any thread.
            var progress = new Progress<string>(Append);
            var pct = new Progress<double>(p => Pb.Value = p);

            try
            {
                // Ensures the target directory exists before files are deleted from it or
                // downloaded into it.
                if (!Directory.Exists(_inst.Directory)) Directory.CreateDirectory(_inst.Directory);

                // 先解析新核心：解析失败时旧核心原样保留
                var plan = await Downloader.ResolvePlanAsync(sw, ver, progress);

                // 再清理旧核心产物
                DeleteOldCoreFiles(_inst.Directory, Append);

                // 下载安装新核心（复用同一个 Downloader）
                await Downloader.ExecuteAsync(plan, _inst.Directory, _inst, pct, progress);

                // 登记新核心（保留名称、目录、设置等其它字段）
                _inst.SoftwareId = sw.Id;
                _inst.SoftwareName = sw.Name;
                _inst.McVersion = ver.Id;
                _inst.LoaderVersion = ver.Loader;
                // Saving happens only after the download succeeds. On failure the stored instance
                // still names the old core.
                ServerStore.AddOrUpdate(_inst);

                Append("更换完成 ✓");
                Pb.Value = 1;
                // Setting DialogResult closes a window that was opened with ShowDialog and reports
                // success to the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Append("失败：" + ex.Message);
                await AppDialog.AlertAsync(this, "更换核心失败", ex.Message, "知道了");
                // A failure after DeleteOldCoreFiles leaves the old core files already removed.
                // Re-enabling Confirm lets the user retry the download into the same directory.
                BtnConfirm.IsEnabled = true;
            }
            finally
            {
                _busy = false;
            }
        }

        private void Append(string text)
        {
            _log.Add(text);
            // Keeps at most 300 lines by dropping the oldest, so long downloads don't grow the
            // list without limit.
            if (_log.Count > 300) _log.RemoveAt(0);
            if (_log.Count > 0) LogList.ScrollIntoView(_log[_log.Count - 1]);
        }

        private async void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Blocks closing through this button while a change runs.
            if (_busy)
            {
                await AppDialog.AlertAsync(this, "更换服务端", "正在执行中，请稍候。", "知道了");
                return;
            }
            Close();
        }

        // 仅删除根目录下的旧核心产物，绝不触碰 world / plugins / mods / config
        private static void DeleteOldCoreFiles(string dir, Action<string> log)
        {
            // A missing or empty directory means there is nothing to clean.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try
            {
                // Only the top level is scanned. For example, with server.jar, run.bat, libraries/
                // and world/ in the directory, the first three are removed and world/ is left as
                // it is.
                foreach (var jar in Directory.GetFiles(dir, "*.jar", SearchOption.TopDirectoryOnly))
                    TryDelete(jar, log);
                foreach (var bak in Directory.GetFiles(dir, "*.jar.bak", SearchOption.TopDirectoryOnly))
                    TryDelete(bak, log);
            }
            catch (Exception ex)
            {
                // A scan failure is logged and does not stop the script and directory cleanup
                // below.
                log("扫描旧核心文件失败：" + ex.Message);
            }

            // run.bat / run.sh / *_args.txt / args.txt 是由核心产物生成的启动脚本，一并清理
            foreach (var leftover in new[] { "run.bat", "run.sh", "user_jvm_args.txt", "win_args.txt", "unix_args.txt", "args.txt", "server.jar.bak" })
            {
                var p = Path.Combine(dir, leftover);
                // Each delete catches its own errors, so one locked file doesn't stop the rest.
                if (File.Exists(p)) TryDelete(p, log);
            }

            // 清理 Forge/NeoForge/Fabric 等安装时带来的库目录
            TryDeleteDir(Path.Combine(dir, "libraries"), "libraries", log);
            TryDeleteDir(Path.Combine(dir, ".fabric"), ".fabric", log);
        }

        /// <summary>
        /// Deletes one file and logs the outcome. Exceptions are turned into log lines and never
        /// rethrown.
        /// </summary>
        private static void TryDelete(string path, Action<string> log)
        {
            try
            {
                File.Delete(path);
                log("已删除旧核心：" + Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                log("无法删除 " + Path.GetFileName(path) + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Deletes a directory recursively if it exists. Name is used only for the log text, and
        /// failures are logged, not thrown.
        /// </summary>
        private static void TryDeleteDir(string path, string name, Action<string> log)
        {
            if (!Directory.Exists(path)) return;
            try
            {
                Directory.Delete(path, true);
                log("已删除旧核心目录：" + name);
            }
            catch (Exception ex)
            {
                log("无法删除 " + name + " 目录：" + ex.Message);
            }
        }

        private void Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                try { DragMove(); } catch { }
        }
    }
}
