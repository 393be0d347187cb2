/*
 * Shows one server's console output as a colored log capped at 3000 lines, and sends typed
 * commands back to the server. The constructor replays the runner's existing buffer and then
 * subscribes to new output. The output handler only adds lines to a concurrent queue; a 120 ms
 * dispatcher timer later moves them into the flow document, so all document changes happen on the
 * dispatcher thread. LogBrushConverter picks each paragraph's color from the line text. Detach
 * unsubscribes and stops the timer, and after it incoming lines are ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ELTARO.Services;

namespace ELTARO.Views
{
    /// <summary>
    /// Maps a log line to one of the fixed brushes. Append calls it directly, and ConvertBack is
    /// unsupported, so it only works one way.
    /// </summary>
    public class LogBrushConverter : System.Windows.Data.IValueConverter
    {
        private static readonly SolidColorBrush Normal = new SolidColorBrush(Color.FromRgb(0xB7, 0xBE, 0xCD));
        private static readonly SolidColorBrush Info = new SolidColorBrush(Color.FromRgb(0x6C, 0xB6, 0xFF));
        private static readonly SolidColorBrush Error = new SolidColorBrush(Color.FromRgb(0xFF, 0x7B, 0x7B));
        private static readonly SolidColorBrush Fatal = new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x5A));
        private static readonly SolidColorBrush Warn = new SolidColorBrush(Color.FromRgb(0xFF, 0xC8, 0x6B));
        private static readonly SolidColorBrush Debug = new SolidColorBrush(Color.FromRgb(0xC3, 0x9B, 0xFF));
        private static readonly SolidColorBrush Trace = new SolidColorBrush(Color.FromRgb(0x86, 0x90, 0xA3));
        private static readonly SolidColorBrush Cmd = new SolidColorBrush(Color.FromRgb(0x7F, 0xC8, 0xFF));
        private static readonly SolidColorBrush Join = new SolidColorBrush(Color.FromRgb(0x7F, 0xD8, 0xA0));
        private static readonly SolidColorBrush Leave = new SolidColorBrush(Color.FromRgb(0xE6, 0xA8, 0x6B));
        private static readonly SolidColorBrush Ready = new SolidColorBrush(Color.FromRgb(0x4C, 0xD0, 0x7D));
        /// <summary>
        /// Finds the first bracketed tag that contains a level word, so "[Server thread/WARN]"
        /// yields WARN. Matching ignores case, so "[info]" also matches and is upper-cased before
        /// the switch.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LevelRe = new System.Text.RegularExpressions.Regex(@"\[[^\]]*?(INFO|WARN(?:ING)?|ERROR|FATAL|SEVERE|DEBUG|TRACE)[^\]]*\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex DoneRe = new System.Text.RegularExpressions.Regex(@"Done\s*\([\d.,]+s\)!", System.Text.RegularExpressions.RegexOptions.Compiled);

        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            var line = value as string ?? "";
            if (line.Length == 0) return Normal;
            // Checks run in priority order: echoed commands first, then any line that mentions
            // Exception or SEVERE, which counts as an error even without a level tag, then the
            // tag's level.
            if (line.StartsWith("> ")) return Cmd;

            if (line.IndexOf("Exception", StringComparison.Ordinal) >= 0 || line.IndexOf("SEVERE", StringComparison.Ordinal) >= 0)
                return Error;

            var m = LevelRe.Match(line);
            var lvl = m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
            switch (lvl)
            {
                case "FATAL": return Fatal;
                case "ERROR":
                case "SEVERE": return Error;
                case "WARN":
                case "WARNING": return Warn;
                case "DEBUG": return Debug;
                case "TRACE": return Trace;
                case "INFO":
                    // Within INFO, done, join and leave messages get their own colors. For example
                    // "[Server thread/INFO]: X joined the game" returns the join brush.
                    if (DoneRe.IsMatch(line)) return Ready;
                    if (line.IndexOf("joined the game", StringComparison.OrdinalIgnoreCase) >= 0) return Join;
                    if (line.IndexOf("left the game", StringComparison.OrdinalIgnoreCase) >= 0
                        || line.IndexOf("lost connection", StringComparison.OrdinalIgnoreCase) >= 0) return Leave;
                    return Info;
            }
            // Lines with no recognized level tag still get the same done, join and leave checks
            // before falling back to the normal color.
            if (DoneRe.IsMatch(line)) return Ready;
            if (line.IndexOf("joined the game", StringComparison.OrdinalIgnoreCase) >= 0) return Join;
            if (line.IndexOf("left the game", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("lost connection", StringComparison.OrdinalIgnoreCase) >= 0) return Leave;
            return Normal;
        }

        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
        {
            throw new NotSupportedException();
        }
    }

    public partial class ConsoleTab : UserControl
    {
        private readonly ServerRunner _runner;
        /// <summary>
        /// _lines mirrors the paragraphs of _doc one to one. Append and Clear change both together,
        /// so the trim in Append removes matching entries.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        private readonly ConcurrentQueue<string> _pending = new ConcurrentQueue<string>();
        private readonly FlowDocument _doc;
        private readonly DispatcherTimer _flush;
        private readonly List<string> _history = new List<string>();
        private int _historyIndex = -1;
        private bool _detached;
        private static readonly LogBrushConverter BrushConverter = new LogBrushConverter();

        public ConsoleTab(ServerRunner runner)
        {
            InitializeComponent();
            _runner = runner;

            _doc = new FlowDocument { PagePadding = new Thickness(0), FontFamily = LogBox.FontFamily, FontSize = LogBox.FontSize, LineHeight = 17 };
            LogBox.Document = _doc;

            var existing = new List<string>();
            // Copies the buffer while holding its lock, then appends outside it, so the lock is
            // not held while paragraphs are built. A single scroll follows the whole replay.
            lock (_runner.Buffer) { existing.AddRange(_runner.Buffer); }
            foreach (var l in existing) Append(l, false);
            if (_lines.Count > 0) ScrollToEnd();

            _runner.OutputReceived += OnOutput;

            _flush = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _flush.Tick += (s, e) => Flush();
            _flush.Start();
        }

        private void OnOutput(string line)
        {
            if (_detached) return;
            _pending.Enqueue(line);
        }

        private void Flush()
        {
            bool changed = false;
            // Drains at most 400 lines per 120 ms tick. Any backlog waits for later ticks, so a
            // burst of output is not processed in one long pass on the UI thread.
            for (int i = 0; i < 400 && _pending.TryDequeue(out var l); i++)
            {
                Append(l, false);
                changed = true;
            }
            if (changed)
            {
                TxtCount.Text = _lines.Count + " 行";
                ScrollToEnd();
            }
        }

        private void Append(string line, bool scroll)
        {
            var text = line ?? "";
            var para = new Paragraph(new Run(text)) { Margin = new Thickness(0), LineHeight = 17 };
            para.Foreground = (Brush)BrushConverter.Convert(text, typeof(Brush), null, System.Globalization.CultureInfo.CurrentCulture);
            _doc.Blocks.Add(para);
            _lines.Add(text);

            // Keeps at most 3000 lines by dropping the oldest from both the list and the document;
            // with 3001 lines, one iteration removes the first entry of each.
            while (_lines.Count > 3000)
            {
                _lines.RemoveAt(0);
                var first = _doc.Blocks.FirstBlock;
                if (first != null) _doc.Blocks.Remove(first);
            }
            if (scroll) ScrollToEnd();
        }

        private void ScrollToEnd()
        {
            if (_lines.Count == 0) return;
            try
            {
                // Skips scrolling while the user has text selected, so the selection is not moved
                // out of view. Exceptions from the box are swallowed.
                if (!LogBox.Selection.IsEmpty) return;
                LogBox.ScrollToEnd();
            }
            catch { }
        }

        public void FocusInput()
        {
            // Posted through the dispatcher, so focus is set after work already queued rather than
            // during the current call.
            Dispatcher.BeginInvoke(new Action(() => TxtInput.Focus()));
        }

        public void Clear()
        {
            // Pending lines are discarded too, so text queued before the clear does not reappear
            // on the next tick.
            while (_pending.TryDequeue(out _)) { }
            _lines.Clear();
            _doc.Blocks.Clear();
            TxtCount.Text = "0 行";
        }

        public void Detach()
        {
            // Repeated calls do nothing. Once _detached is set, OnOutput also drops any line it
            // still receives.
            if (_detached) return;
            _detached = true;
            _runner.OutputReceived -= OnOutput;
            _flush.Stop();
        }

        private void Send_Click(object sender, RoutedEventArgs e) => Send();

        private void Input_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return) { Send(); e.Handled = true; }
            else if (e.Key == Key.Up)
            {
                if (_history.Count == 0) return;
                // Up from the not-browsing state (-1) jumps to the newest entry, then moves to
                // older entries and stops at 0. With history [a, b, c], pressing Up twice shows c
                // then b, and Down then returns to c and stays there.
                _historyIndex = _historyIndex < 0 ? _history.Count - 1 : Math.Max(0, _historyIndex - 1);
                TxtInput.Text = _history[_historyIndex];
                TxtInput.CaretIndex = TxtInput.Text.Length;
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                if (_history.Count == 0) return;
                _historyIndex = Math.Min(_history.Count - 1, _historyIndex + 1);
                TxtInput.Text = _history[_historyIndex];
                TxtInput.CaretIndex = TxtInput.Text.Length;
                e.Handled = true;
            }
        }

        private void Send()
        {
            var cmd = (TxtInput.Text ?? "").Trim();
            if (cmd.Length == 0) return;
            // The command is stored in history and the box is cleared before sending, so the
            // command can still be recalled if sending fails. The "> " echo is added only after
            // SendCommand returns, and the converter colors it as a command.
            _history.Add(cmd);
            _historyIndex = -1;
            TxtInput.Text = "";
            try
            {
                _runner.SendCommand(cmd);
                Append("> " + cmd, true);
            }
            catch (Exception ex)
            {
                // A failed send is shown as a log line instead of propagating out of the click or
                // key handler.
                Append("无法发送指令：" + ex.Message, true);
            }
        }

        private void Quick_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b)) return;
            // Tag holds the command text. Quick sends it at once, while QuickFill below only puts
            // it in the box for editing.
            TxtInput.Text = Convert.ToString(b.Tag);
            Send();
        }

        private void QuickFill_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b)) return;
            TxtInput.Text = Convert.ToString(b.Tag);
            TxtInput.Focus();
            TxtInput.CaretIndex = TxtInput.Text.Length;
        }

        private void Clear_Click(object sender, RoutedEventArgs e) => Clear();
    }
}
