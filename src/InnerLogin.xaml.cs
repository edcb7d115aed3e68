/*
 * Login window opened from inside the client, with a login tab and a registration tab.
 * Registration calls NewHQManager.Register and brings its background callback back to this
 * window's thread, while login hands the typed credentials to Login.loginWindow.
 */
using System;
using System.ComponentModel;
using System.Windows;
using NewHQData;

namespace SingleLogin
{
    /// <summary>
    /// 从客户端内部打开的登录窗口，有登录和注册两页。Login 只保留一个实例，关闭时只隐藏
    /// </summary>
    public partial class InnerLogin : Window
    {
        public InnerLogin()
        {
            InitializeComponent();
        }

        public void Clear()
        {
            txtUsername.Text = "";
            passwordBox.Password = "";
            txtRegUsername.Text = "";
            regPasswordBox.Password = "";
            label3.Content = "";
            // Re-enables the login button that button1_Click disables.
            button1.IsEnabled = true;
            tabLogin.IsSelected = true;
        }

        public void GoToReg()
        {
            tabReg.IsSelected = true;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            button1.IsEnabled = false;
            Login.loginWindow.HideLoginWindowAndLogIn(txtUsername.Text, passwordBox.Password);
        }

        private void btnReg_Click(object sender, RoutedEventArgs e)
        {
            // Read before the asynchronous call so the login tab gets the name that was
            // registered.
            string username = txtRegUsername.Text;
            btnReg.IsEnabled = false;
            NewHQManager.Register(username, regPasswordBox.Password, (isSuccess, o, msg) => Dispatcher.Invoke(new Action(() =>
            {
                btnReg.IsEnabled = true;
                label3.Content = msg;
                // On success the new name is filled in and the login tab shown; either way the
                // server message is displayed.
                if (isSuccess)
                {
                    txtUsername.Text = username;
                    tabLogin.IsSelected = true;
                }
            })));
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The close is cancelled and the window hidden, so the same window can be shown again.
            e.Cancel = true;
            Hide();
        }
    }
}
