/*
 * Runs the detail panel, the install queue, batch selection and the installed-file list for the
 * addons tab. Opening a detail cancels any earlier load. It captures a generation number from
 * _detailGen, and each awaited result is dropped once that number has moved on, so late replies
 * never overwrite newer content. Installs become InstallJob records that are de-duplicated by key
 * in _jobKeys. Each job then waits on _installGate and reports progress to UpdateQueueUi. The job
 * that finishes last calls FinishQueueIfIdle, which clears the queue, reports any failures and
 * rebuilds the installed list from disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO.Views.Tabs
{
    public partial class AddonsTab
    {
        // ─────────── 详情页 ───────────

        async void Card_Click(object sender, MouseButtonEventArgs e)
        {
            // Each card carries its ModEntry in Tag; a click on anything without one is ignored.
            var entry = (sender as FrameworkElement)?.Tag as ModEntry;
            if (entry == null) return;
            if (IsFromButton(e.OriginalSource as DependencyObject)) return; // 点安装按钮归安装
            await OpenDetailAsync(entry);
        }

        /// <summary>
        /// Walks from the clicked element up through its visual parents and returns true at the
        /// first ButtonBase. Clicks on any nested button, including check boxes (which derive from
        /// ButtonBase), are therefore left to their own handlers.
        /// </summary>
        static bool IsFromButton(DependencyObject src)
        {
            for (var o = src; o != null; o = VisualTreeHelper.GetParent(o))
                if (o is ButtonBase) return true;
            return false;
        }

        async Task OpenDetailAsync(ModEntry entry)
        {
            // Animates only when the panel appears, not when it is reopened over itself; read
            // before CloseDetail collapses it.
            bool wasHidden = PanelDetail.Visibility != Visibility.Visible;
            // The previous load is cancelled and its generation invalidated. The collapse
            // CloseDetail performs, and any result list it shows, are overridden by the visibility
            // lines below.
            CloseDetail(animate: false);
            // The token source is kept locally as well, so this call's awaits keep using its own
            // token after the field is replaced.
            var cts = _detailCts = new CancellationTokenSource();
            _detailEntry = entry;
            // Trace: with _detailGen at 4, opening A makes CancelDetail raise it to 5 and this
            // line to 6. Opening B before A returns raises it to 7 and then 8. A's reply then sees
            // 6 != 8 and stops.
            int gen = ++_detailGen;
            PanelDetail.Visibility = Visibility.Visible;
            ResultList.Visibility = Visibility.Collapsed;
            PanelInstalled.Visibility = Visibility.Collapsed;
            PanelBatch.Visibility = Visibility.Collapsed;
            if (wasHidden) UiKit.FadeSlideIn(PanelDetail, 14, 260);
            _detailProject = null;
            _versions.Clear();
            // The search entry's own fields fill the header until the full project arrives.
            TxtDetailTitle.Text = entry.Title;
            TxtDetailInitial.Text = entry.Initial;
            TxtDetailMeta.Text = $"{entry.SourceText} · {entry.CategoriesText} · ↓ {entry.DownloadText}";
            TxtDetailBody.Text = "正在加载介绍 ...";
            TxtVersionHint.Text = "正在获取版本列表 ...";
            TxtStatus.Text = $"正在加载 {entry.Title} 的详情 ...";
            try
            {
                // Only the exact string "curseforge" selects that client; every other source goes
                // to Modrinth.
                var project = entry.Source == "curseforge"
                    ? await CurseForgeClient.GetProjectAsync(entry, cts.Token)
                    : await ModrinthClient.GetProjectAsync(entry, cts.Token);
                if (gen != _detailGen) return;
                _detailProject = project;
                TxtDetailTitle.Text = project.Title;
                TxtDetailInitial.Text = project.Initial;
                TxtDetailMeta.Text = $"{project.SourceText} · {project.CategoriesText} · ↓ {project.DownloadText}";
                // A Modrinth body passes through PlainText, while a CurseForge body is shown as
                // is. A blank result falls back to the short description.
                string body = project.Source == "curseforge" ? project.Body : ModrinthClient.PlainText(project.Body);
                TxtDetailBody.Text = string.IsNullOrWhiteSpace(body) ? project.Description : body;
                // The same generation and token are passed on, so the version fetch also stops if
                // this detail is superseded.
                await LoadDetailVersionsAsync(project, gen, cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from a superseded load are dropped so they don't overwrite the newer
                // detail.
                if (gen != _detailGen) return;
                TxtDetailBody.Text = "介绍加载失败：" + ex.Message;
                TxtVersionHint.Text = "暂时无法获取版本列表";
                TxtStatus.Text = "详情加载失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Reads the version and loader filters at call time, so a refresh after a filter change
        /// uses the new values. _versions is cleared before the fetch, and a stale call leaves it
        /// empty for the newer call to fill. Exceptions propagate to the caller.
        /// </summary>
        async Task LoadDetailVersionsAsync(ModProject project, int gen, CancellationToken ct)
        {
            TxtVersionHint.Text = "正在获取版本列表 ...";
            _versions.Clear();
            string game = VersionFilter();
            string loader = LoaderFilter();
            var list = project.Source == "curseforge"
                ? await CurseForgeClient.GetVersionsAsync(project, game, loader, ct)
                : await ModrinthClient.GetVersionsAsync(project, game, loader, ct);
            if (gen != _detailGen) return;
            foreach (var v in list) _versions.Add(v);
            // With game "1.20.1" and loader "fabric" the suffix reads "（1.20.1 · Fabric）". With
            // both filters null, no suffix is added.
            if (list.Count == 0)
                TxtVersionHint.Text = "该项目没有适配当前筛选的版本"
                    + (game != null || loader != null ? $"（{game ?? AllVersions} · {(loader == null ? AllLoaders : DisplayLoader(loader))}）" : "");
            else
                TxtVersionHint.Text = $"共 {list.Count} 个版本";
            TxtStatus.Text = "已加载 " + project.Title + "，选择一个版本下载";
            if (list.Count > 0) UiKit.FadeSlideIn(DetailVersionList, 10, 240);
        }

        // 详情页里改了版本 / 加载器筛选 → 刷新版本列表
        async Task RefreshDetailVersionsAsync()
        {
            // Nothing to refresh before a project has loaded, or after CloseDetail has nulled the
            // token source.
            if (_detailProject == null || _detailCts == null) return;
            // The generation is read, not raised, so an OpenDetailAsync started meanwhile makes
            // this refresh drop its result; CancelDetail also cancels it through the shared token.
            int gen = _detailGen;
            try { await LoadDetailVersionsAsync(_detailProject, gen, _detailCts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (gen == _detailGen) TxtVersionHint.Text = "获取版本失败：" + ex.Message; }
        }

        async void ReloadDetail_Click(object sender, RoutedEventArgs e)
        {
            // Reruns the full load for the last opened entry, cancelling any load still in flight.
            if (_detailEntry != null) await OpenDetailAsync(_detailEntry);
        }

        void CloseDetail_Click(object sender, RoutedEventArgs e) => CloseDetail(animate: true);

        /// <summary>
        /// Cancels first so that late replies cannot refill the cleared panel. The result list and
        /// batch bar come back only when the store segment is checked; otherwise everything stays
        /// hidden behind the installed view.
        /// </summary>
        void CloseDetail(bool animate)
        {
            CancelDetail();
            _detailProject = null;
            _versions.Clear();
            TxtDetailBody.Text = "";
            PanelDetail.Visibility = Visibility.Collapsed;
            if (SegStore == null || SegStore.IsChecked != true) return;
            PanelBatch.Visibility = Visibility.Visible;
            ResultList.Visibility = Visibility.Visible;
            if (animate) UiKit.FadeSlideIn(ResultList, 12, 240);
        }

        /// <summary>中止详情加载，并让其回调（按 _detailGen）自动放弃</summary>
        void CancelDetail()
        {
            // The generation is raised before the null check, so pending callbacks are invalidated
            // even when no token source exists. Exceptions from Cancel are swallowed.
            _detailGen++;
            if (_detailCts == null) return;
            try { _detailCts.Cancel(); } catch { }
            _detailCts = null;
        }

        // ─────────── 下载（加入队列） ───────────

        async void Install_Click(object sender, RoutedEventArgs e)
        {
            // Installing stays true while the entry's job is queued, so repeated clicks on the
            // same card are ignored.
            var entry = (sender as Button)?.Tag as ModEntry;
            if (entry == null || entry.Installing) return;
            if (!await ConfirmRunningAsync(1)) return;
            EnqueueEntry(entry);
        }

        async void InstallVersion_Click(object sender, RoutedEventArgs e)
        {
            var version = (sender as Button)?.Tag as ModVersion;
            // Version buttons depend on the loaded project, which is null once the detail is
            // closed.
            if (version == null || _detailProject == null) return;
            if (!await ConfirmRunningAsync(1)) return;
            EnqueueVersion(_detailProject, version);
        }

        /// <summary>
        /// 服务器运行中安装的内容要重启后才生效，
        /// 所以先问一声，明确告诉用户必须重启。
        /// </summary>
        async Task<bool> ConfirmRunningAsync(int count)
        {
            // Asks only when a runner exists, is running and the queue is empty. While jobs are
            // queued, further installs go ahead without asking again.
            if (_runner == null || !_runner.IsRunning || _jobs.Count > 0) return true;
            string msg = count > 1 ? $"安装后需要重启服务器才能生效。是否继续下载这 {count} 个项目？"
                                   : "安装后需要重启服务器才能生效。是否继续安装？";
            return await AppDialog.ConfirmAsync(this, "服务器运行中", msg,
                count > 1 ? "继续下载" : "继续安装", "取消", danger: false);
        }

        // ─────────── 批量下载 ───────────

        void Pick_Changed(object sender, RoutedEventArgs e) => UpdateBatchUi();

        void SelectAll_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores the echo of UpdateBatchUi setting ChkAll, which would otherwise select or
            // clear every result.
            if (_suppressPick) return;
            bool select = ChkAll.IsChecked == true;
            foreach (var r in _results) r.Selected = select;
            UpdateBatchUi();
        }

        int PickCount()
        {
            int n = 0;
            foreach (var r in _results) if (r.Selected) n++;
            return n;
        }

        /// <summary>
        /// The batch button is disabled while any job is queued. The select-all box is checked only
        /// when results exist and all are selected, so 3 of 5 selected leaves it unchecked. The
        /// flag keeps that assignment from re-entering SelectAll_Changed.
        /// </summary>
        void UpdateBatchUi()
        {
            if (BtnBatch == null || ChkAll == null) return;
            int n = PickCount();
            BtnBatch.Content = "批量下载 (" + n + ")";
            BtnBatch.IsEnabled = n > 0 && _jobs.Count == 0;
            if (_suppressPick) return;
            _suppressPick = true;
            ChkAll.IsChecked = _results.Count > 0 && n == _results.Count;
            _suppressPick = false;
        }

        async void BatchDownload_Click(object sender, RoutedEventArgs e)
        {
            // Selection is captured before the awaited dialog, and one confirmation covers the
            // whole batch. Entries already queued are skipped by EnqueueJob's key check.
            var items = new List<ModEntry>();
            foreach (var r in _results) if (r.Selected) items.Add(r);
            if (items.Count == 0) return;
            if (!await ConfirmRunningAsync(items.Count)) return;
            foreach (var r in items) EnqueueEntry(r);
        }

        // ─────────── 安装队列 ───────────

        void EnqueueEntry(ModEntry entry)
        {
            // The key falls back to the title when Id is null, so enqueuing the same project twice
            // yields the same key.
            EnqueueJob(new InstallJob
            {
                Key = "m:" + entry.Source + ":" + (entry.Id ?? entry.Title),
                Entry = entry,
                Title = entry.Title
            });
        }

        void EnqueueVersion(ModProject project, ModVersion version)
        {
            // The "v:" prefix keeps version jobs apart from list jobs. The key uses the file name,
            // or the version number when that is null.
            EnqueueJob(new InstallJob
            {
                Key = "v:" + project.Source + ":" + (version.FileName ?? version.VersionNumber),
                Project = project,
                Version = version,
                Title = project.Title + " " + version.VersionNumber
            });
        }

        void EnqueueJob(InstallJob job)
        {
            // Duplicates are rejected only while the earlier job is still queued; the key is
            // removed in StartJobAsync's finally, so the item can be queued again afterwards.
            if (_jobKeys.Contains(job.Key)) return;
            _jobKeys.Add(job.Key);
            _jobs.Add(job);
            if (job.Entry != null) job.Entry.Installing = true;
            _statusTitle = job.Title;
            UpdateQueueUi();
            // Not awaited; StartJobAsync catches its own errors and records them in _jobFailures.
            StartJobAsync(job);
        }

        async void StartJobAsync(InstallJob job)
        {
            // Every job starts at once, but at most three get past the semaphore together; the
            // rest wait here in arrival order of WaitAsync.
            await _installGate.WaitAsync();
            try
            {
                // Progress is created after resuming on the UI context, so its callback runs there
                // and may touch controls.
                var progress = new Progress<DlProgress>(p =>
                {
                    // Negative fractions carry no usable value and are skipped.
                    if (p.Fraction < 0) return;
                    job.Fraction = p.Fraction;
                    _statusTitle = job.Title;
                    UpdateQueueUi();
                });
                if (job.Version != null)
                {
                    if (job.Project.Source == "curseforge")
                        await CurseForgeClient.InstallVersionAsync(job.Project, job.Version, _inst, progress);
                    else
                        await ModrinthClient.InstallVersionAsync(job.Project, job.Version, _inst, progress);
                }
                else
                {
                    // Filters are read when the job actually runs, not when it was queued, so a
                    // filter change while the job waits on the gate changes what gets installed.
                    string mcVersion = VersionFilter() ?? McVersion;   // 列表里点安装 → 按当前筛选
                    string loader = LoaderFilter();
                    if (job.Entry.Source == "curseforge")
                        await CurseForgeClient.InstallAsync(job.Entry, _inst, mcVersion, loader, progress);
                    else
                        await ModrinthClient.InstallAsync(job.Entry, _inst, mcVersion,
                            loader ?? ModrinthClient.LoaderFor(_inst, _plugin), progress);
                    // Reached only when the install did not throw; version jobs have no Entry to
                    // mark.
                    job.Entry.Installed = true;
                }
            }
            catch (Exception ex) { _jobFailures.Add($"{job.Title}：{ex.Message}"); }
            finally
            {
                // Failed jobs are also marked done at full fraction, so the bar and the done count
                // treat them as finished. The gate is released before the idle check so waiting
                // jobs can start.
                job.Done = true; job.Fraction = 1;
                _jobKeys.Remove(job.Key);
                if (job.Entry != null) job.Entry.Installing = false;
                _installGate.Release();
                FinishQueueIfIdle();
            }
        }

        void FinishQueueIfIdle()
        {
            // While any job is unfinished, only the progress display is refreshed. The job that
            // finishes last falls through and closes the whole batch.
            foreach (var j in _jobs) if (!j.Done) { UpdateQueueUi(); return; }
            int total = _jobs.Count;
            int failed = _jobFailures.Count;
            // The failures are copied before the shared list is cleared, because the dialog text
            // is built afterwards.
            var failures = new List<string>(_jobFailures);
            _jobs.Clear();
            _jobFailures.Clear();
            _statusTitle = null;
            UpdateQueueUi();
            RefreshInstalled();
            UpdateBatchUi();
            string note = _runner != null && _runner.IsRunning ? "（重启服务器后生效）" : "";
            if (failed == 0)
            {
                TxtStatus.Text = "安装完成：" + total + " 个" + note;
            }
            else
            {
                // 有失败项时弹窗列出（最多 6 条）
                TxtStatus.Text = "安装完成：成功 " + (total - failed) + " 个，失败 " + failed + " 个";
                var lines = new List<string>();
                // With 8 failures, the first 6 are listed and one extra line reports the remaining
                // 2.
                for (int i = 0; i < failed && i < 6; i++) lines.Add("· " + failures[i]);
                if (failed > 6) lines.Add("· 其余 " + (failed - 6) + " 个失败项已省略");
                // Not awaited; the status line is already set and the method returns while the
                // dialog is open.
                AppDialog.AlertAsync(this, "部分项目安装失败",
                    $"成功 {total - failed} 个，失败 {failed} 个：\n" + string.Join("\n", lines),
                    "知道了");
            }
        }

        void UpdateQueueUi()
        {
            if (PbInstall == null) return;
            if (_jobs.Count == 0)
            {
                PbInstall.Visibility = Visibility.Collapsed;
                PbInstall.Value = 0;
                UpdateBatchUi();
                return;
            }
            // The overall value is the mean job fraction, with finished jobs counted as 1. Trace:
            // 4 jobs, one done and the others at 0.5, 0.2 and 0, give (1 + 0.5 + 0.2 + 0) / 4 =
            // 0.425.
            int done = 0; double part = 0;
            foreach (var j in _jobs)
            {
                if (j.Done) { done++; part += 1; }
                else part += j.Fraction;
            }
            PbInstall.Visibility = Visibility.Visible;
            PbInstall.Value = Math.Min(1, part / _jobs.Count);
            TxtStatus.Text = $"正在安装（完成 {done}/{_jobs.Count}）" + (string.IsNullOrEmpty(_statusTitle) ? "" : " · " + _statusTitle);
            UpdateBatchUi();
        }

        // ─────────── 已安装管理 ───────────

        void RefreshInstalled_Click(object sender, RoutedEventArgs e) => RefreshInstalled();

        /// <summary>
        /// Rebuilds the list from disk on every call. A name ending in ".disabled" (any case)
        /// counts as disabled and loses that 9-character suffix for display, so "foo.jar.disabled"
        /// shows as "foo.jar". A file whose size cannot be read shows as 0.
        /// </summary>
        void RefreshInstalled()
        {
            _installed.Clear();
            var files = ModrinthClient.ListInstalled(_inst, _plugin);
            string dir = ModrinthClient.TargetDir(_inst, _plugin);
            foreach (var f in files)
            {
                bool enabled = !f.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
                long size = 0;
                try { size = new FileInfo(Path.Combine(dir, f)).Length; } catch { }
                string display = f.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)
                    ? f.Substring(0, f.Length - 9) : f;
                _installed.Add(new AddonFile { Name = f, DisplayName = display, Enabled = enabled, Size = size });
            }
            TxtInstalledCount.Text = "共 " + _installed.Count + " 个文件 · " + dir;
            // The status line is overwritten only while the installed view is showing, so store
            // messages are kept.
            if (SegInstalled.IsChecked == true)
                TxtStatus.Text = _installed.Count == 0 ? "目录为空，可先在「商店」里安装一个试试" : "共 " + _installed.Count + " 个文件";
        }

        void Toggle_Click(object sender, RoutedEventArgs e)
        {
            var f = (sender as Button)?.Tag as AddonFile;
            if (f == null) return;
            try
            {
                // Asks for the opposite of the current state. The list is then reread, because the
                // file name on disk changes with the state.
                ModrinthClient.Toggle(_inst, _plugin, f.Name, enable: !f.Enabled);
                RefreshInstalled();
            }
            catch (Exception ex) { TxtStatus.Text = "操作失败：" + ex.Message; }
        }

        async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var f = (sender as Button)?.Tag as AddonFile;
            if (f == null) return;
            bool ok = await AppDialog.ConfirmAsync(this, "删除文件", "确定删除 " + f.DisplayName + " ？", "删除", "取消", danger: true);
            if (!ok) return;
            try
            {
                // f.Name is the name on disk, including any ".disabled" suffix, so disabled files
                // are deleted too.
                string path = Path.Combine(ModrinthClient.TargetDir(_inst, _plugin), f.Name);
                File.Delete(path);
                RefreshInstalled();
                TxtStatus.Text = "已删除 " + f.DisplayName;
            }
            catch (Exception ex) { TxtStatus.Text = "删除失败：" + ex.Message; }
        }

        void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string dir = ModrinthClient.TargetDir(_inst, _plugin);
                // The folder is created first, so Explorer can open it even before anything has
                // been installed; quoting keeps paths with spaces intact.
                Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception ex) { TxtStatus.Text = "打开失败：" + ex.Message; }
        }
    }
}
