/*
 * Main window of the quote client, built from the current username and the plugin list in
 * PluginManager. Its public menu and login methods wrap their work in Dispatcher.Invoke, so
 * callbacks arriving on background threads can call them directly, and Instance gives such code
 * the window. The menus switch between guest and user, and the plugin menu is rebuilt or pruned as
 * rights change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using plm;
using SingleLogin;

namespace HQClient4
{
    /// <summary>
    /// 行情客户端的主窗口。Login 从后台线程调用的方法自己转到界面线程执行
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow Instance = null;

        public MainWindow()
        {
            // Each new MainWindow replaces the one Instance refers to.
            Instance = this;
            InitializeComponent();
            ChangeMenuByUsername();
            InitPluginMenuItemAgain();
            SetConnectionString("已连接");
        }

        public void SetStatus(string msg)
        {
            // Touches the control directly, so it must run on the UI thread, as it does inside
            // ProcessLostRightsPlugins.
            txtStatus.Text = msg;
        }

        /// <param name="isFromOtherThread">调用来自其他线程</param>
        public void SetConnectionString(string text, bool isFromOtherThread = false)
        {
            if (isFromOtherThread)
            {
                Dispatcher.Invoke(new Action(() => txtConnection.Text = text));
            }
            else
            {
                txtConnection.Text = text;
            }
        }

        /// <summary>
        /// 游客显示“登录”和“注册”，用户显示“注销”
        /// </summary>
        public void ChangeMenuByUsername()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                string username = plc.API.GetUsername();
                // Only the exact name "guest" counts as a guest.
                bool isGuest = username.Equals("guest");
                menuLogin.Visibility = isGuest ? Visibility.Visible : Visibility.Collapsed;
                menuReg.Visibility = menuLogin.Visibility;
                menuLogout.Visibility = isGuest ? Visibility.Collapsed : Visibility.Visible;
                menuUser.Header = "用户(" + username + ")";
            }));
        }

        /// <summary>
        /// 按用户可以使用的插件重新生成插件菜单
        /// </summary>
        public void InitPluginMenuItemAgain()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                menuPlugin.Items.Clear();
                foreach (PluginInfo info in PluginManager.pluginInfoDict.Values)
                {
                    if (info.isCanUse)
                    {
                        // The header is the plugin name, which ProcessLostRightsPlugins later
                        // matches against.
                        MenuItem item = new MenuItem { Header = info.name };
                        // The loop variable is captured per iteration, so each item opens its own
                        // plugin.
                        item.Click += (s, e) => info.plugin.Show();
                        menuPlugin.Items.Add(item);
                    }
                }
            }));
        }

        /// <summary>
        /// 把没有权限的插件从插件菜单中去掉
        /// </summary>
        public void ProcessLostRightsPlugins(Dictionary<String, PluginInfo> notusedPluginDict)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // Walks backwards so removing an item does not shift the indices still to be
                // visited.
                for (int i = menuPlugin.Items.Count - 1; i >= 0; i--)
                {
                    // Example: with Depth in notusedPluginDict, the Depth item is removed and the
                    // Kline item stays.
                    if (notusedPluginDict.ContainsKey((string)((MenuItem)menuPlugin.Items[i]).Header))
                    {
                        menuPlugin.Items.RemoveAt(i);
                    }
                }
                SetStatus("没有权限使用的插件:" + string.Join(",", notusedPluginDict.Keys));
            }));
        }

        public void LogOutAndLoginAsGuest()
        {
            // Login runs on the UI thread even when a background callback triggers the logout.
            Dispatcher.Invoke(new Action(() => Login.LoginAsGuest()));
        }

        private void menuLogin_Click(object sender, RoutedEventArgs e)
        {
            Login.QuitAndShowLoginWindowExternal();
        }

        private void menuReg_Click(object sender, RoutedEventArgs e)
        {
            Login.ShowRegWindow();
        }

        private void menuLogout_Click(object sender, RoutedEventArgs e)
        {
            LogOutAndLoginAsGuest();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing the main window ends the whole application, including any hidden login
            // window.
            Application.Current.Shutdown();
        }
    }
}
