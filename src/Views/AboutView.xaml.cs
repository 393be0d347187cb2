/*
 * Shows the app data directory and current version, and opens that directory or fixed web pages
 * through the shell. Any launch failure is reported in an in-app alert.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
            TxtDataDir.Text = AppSettings.AppDataDir;
            TxtAppVersion.Text = "当前版本 v" + UpdateService.CurrentVersion;
        }

        private async void OpenData_Click(object sender, RoutedEventArgs e)
        {
            // The path is quoted so a directory containing spaces reaches explorer as one
            // argument.
            try { Process.Start("explorer.exe", "\"" + AppSettings.AppDataDir + "\""); }
            catch (Exception ex) { await AppDialog.AlertAsync(this, "无法打开目录", ex.Message, "知道了"); }
        }

        private void OpenPaper_Click(object sender, RoutedEventArgs e) => Open("https://papermc.io");
        private void OpenEula_Click(object sender, RoutedEventArgs e) => Open("https://aka.ms/MinecraftEULA");

        private async void Open(string url)
        {
            // UseShellExecute hands the URL to its default handler instead of running it as a
            // program.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { await AppDialog.AlertAsync(this, "无法打开链接", ex.Message, "知道了"); }
        }
    }
}
