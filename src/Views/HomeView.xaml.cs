/*
 * Fills the home page's summary tiles. The constructor binds the fixed software list and its count
 * once. Refresh shows how many servers are saved and which Java versions JavaManager.DetectAsync
 * finds. The two buttons only ask the main window to switch pages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
            ListSoftware.ItemsSource = ServerSoftware.All;
            TxtSwCount.Text = ServerSoftware.All.Count.ToString();
        }

        /// <summary>
        /// The server tiles are set before the first await. The Java tiles change only after
        /// detection finishes. Callers cannot await this method because it returns void.
        /// </summary>
        public async void Refresh()
        {
            var servers = ServerStore.Current.Servers;
            TxtServerCount.Text = servers.Count.ToString();
            TxtServerHint.Text = servers.Count == 0 ? "还没有服务器，去创建一个吧" : "点击左侧「启动」进行管理";

            var javas = await JavaManager.DetectAsync();
            TxtJavaCount.Text = javas.Count.ToString();
            if (javas.Count == 0)
            {
                TxtJavaHint.Text = "未检测到 Java，可自动下载";
            }
            else
            {
                // Keeps one entry per major version, in detection order. For example, installs of
                // 17, 8 and 17 show as "Java 17 / Java 8", while the count tile above still says
                // 3.
                var names = new List<string>();
                foreach (var j in javas)
                {
                    var t = "Java " + j.Major;
                    if (!names.Contains(t)) names.Add(t);
                }
                TxtJavaHint.Text = string.Join(" / ", names);
            }
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current?.NavigateTo("download");
        }

        private void Launch_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current?.NavigateTo("launch");
        }
    }
}
