/*
 * Runs the login window's sign-in sequence. A login attempt fills a queue of start-up steps,
 * starting with an optional update check and the required auth server login, then calls each step
 * in turn. Each step's callback reports through InitFinishedDelegate, which removes the finished
 * step and starts the next one. When the queue runs out, the window either opens the main window
 * or notifies plugins and refreshes the menu. The last credentials are stored per user with
 * password encryption and reused on load. Status text goes through a queue to a background thread,
 * which animates it and pushes it to the UI.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using BrarozaCommon;
using plc;

namespace SingleLogin
{
    /// <summary>
    /// Login.xaml 的交互逻辑,为了处理登录成功后继续初始化,比如和插件沟通,初始化行情历史界面等等。
    /// </summary>
    public partial class Login : Window
    {
        /// <summary>
        /// Set by the constructor. The instance helpers, such as HideLoginGrid, and the static
        /// entry points reach the window through this field.
        /// </summary>
        internal static Login loginWindow;

        /// <summary>
        /// Created lazily by QuitAndShowLoginWindowExternal or ShowRegWindow. Once set, status text
        /// and the login outcome are mirrored to it.
        /// </summary>
        internal static InnerLogin innerLogin = null;

        public Login()
        {
            // Assigned before InitializeComponent so the static field is usable as soon as the
            // window exists.
            loginWindow = this;
            InitializeComponent();
            NewHQData.NewHQManager.Init();
        }

        /// <summary>
        /// Started on the first SetStatusMessageDelegate call and never replaced after that.
        /// </summary>
        Thread statusMsgThread = null;

        /// <summary>
        /// Credentials of the attempt in progress. They are set by LoginWithUsernameAndPwd and read
        /// later by ConnectAuthServer, the auth callback and SaveUsernameAndPwd.
        /// </summary>
        string strUsername = null;
        string strPassword = null;

        /// <summary>
        /// Pending start-up steps. The head stays in the queue while it runs and is removed only
        /// when its callback reports.
        /// </summary>
        Queue<InitDelegateMsg> initFunctionQueue = new Queue<InitDelegateMsg>();
        /// <summary>
        /// Records which callbacks have already reported during this attempt and whether they
        /// succeeded. InitFinishedDelegate uses it to ignore repeated reports.
        /// </summary>
        List<CallingMethodStatus> callingInitFinisheMethod = new List<CallingMethodStatus>();
        /// <summary>
        /// True for the first login from this window. It is cleared by HideLoginWindowAndLogIn and
        /// LoginAsGuest. When false, the update check and code initialisation are skipped, and
        /// finishing refreshes the existing main window instead of creating one.
        /// </summary>
        bool isNewInit = true;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //获取上一次登录的username和password
            string username, password;
            // When the file is missing or unreadable, both values come back as "guest", so a first
            // run goes down the guest branch.
            GetLastUsernameAndPwd(out username, out password);
            //如果上一次是以游客登录的，则以游客方式登录
            if (username.Equals("guest"))
            {
                // Guest login collapses the credentials row and starts logging in immediately,
                // without waiting for input.
                HideLoginGrid();
                LoginWithUsernameAndPwd("guest", "guest");
            }
            //如果不是以游客方式登录的则使用上一次登录的方式自动登录（前提是选择了记住用户名）
            else
            {
                // The stored credentials are shown in the fields and submitted right away. Ticking
                // the box afterwards keeps them saved once auth succeeds.
                txtUsername.Text = username;
                passwordBox.Password = password;
                LoginWithUsernameAndPwd(txtUsername.Text, passwordBox.Password);
                checkBox1.IsChecked = true;
            }
        }

        /// <summary>
        /// 用于单一登录界面，游客登录时隐藏用户名、密码登录界面
        /// </summary>
        private void HideLoginGrid()
        {
            // The guard stops a second call from shrinking the window by another 32 pixels.
            if(loginWindow.bkGrid.RowDefinitions[2].Height.Value != 0d)
            {
                loginWindow.bkGrid.RowDefinitions[2].Height = new GridLength(0);
                loginWindow.Height = loginWindow.Height - 32;
            }
        }

        /// <summary>
        /// 用于单一登录界面，显示用户名、密码登录界面
        /// </summary>
        private void ShowLoginGrid()
        {
            // The guard makes repeated calls grow the window only once.
            if (loginWindow.bkGrid.RowDefinitions[1].Height.Value == 0d)
            {
                loginWindow.bkGrid.RowDefinitions[1].Height = new GridLength(32);
                loginWindow.Height = loginWindow.Height + 32;
            }
            // When already signed in as guest, the guest button turns into a cancel button.
            // btnGuestLogin_Click then just hides the window.
            if (plc.API.GetUsername().Equals("guest"))
            {
                this.btnGuestLogin.Content = "取消";
            }
            else
                this.btnGuestLogin.Content = "游客登录";
        }


        #region 供使用SingleLogin代码且不使用插件的情况下，自定义登录界面，自动登录界面的功能
        /// <summary>
        /// 供使用SingleLogin的代码且不使用插件的情况下，自定义登录界面，自动登录界面
        /// 显示登录界面本身调用Show方法即可
        /// </summary>
        /// <param name="username"></param>
        /// <param name="pwd"></param>
        internal void HideLoginWindowAndLogIn(string username, string pwd)
        {
            // Clearing isNewInit first makes the next login skip the update and code steps. On
            // completion it also avoids opening a second main window.
            loginWindow.isNewInit = false;
            LoginWithUsernameAndPwd(username, pwd);
        }

        /// <summary>
        /// 供使用SingleLogin的代码且不使用插件的情况下，自定义登录界面，自动登录界面
        /// 隐藏登录界面
        /// </summary>
        public static void LoginAsGuest()
        {
            if (Login.loginWindow != null)
            {
                Login.loginWindow.isNewInit = false;
                // Reuses the click handler with null arguments. If the current user is already
                // guest, this only hides the window.
                Login.loginWindow.btnGuestLogin_Click(null, null);
            }
        }

        public static void QuitAndShowLoginWindowExternal()
        {
            // Creates the inner login window once and reuses it. Clear resets it before each
            // display.
            if (Login.innerLogin == null)
            {
                Login.innerLogin = new InnerLogin();
            }

            if (Login.innerLogin != null)
            {
                Login.innerLogin.Clear();
                Login.innerLogin.Show();
            }
        }

        //显示登录框后直接切换到“注册”
        public static void ShowRegWindow()
        {
            // Same lazy creation as QuitAndShowLoginWindowExternal. GoToReg is called only after
            // Show.
            if (Login.innerLogin == null)
            {
                Login.innerLogin = new InnerLogin();
            }

            if (Login.innerLogin != null)
            {
                Login.innerLogin.Clear();
                Login.innerLogin.Show();
                Login.innerLogin.GoToReg();
            }
        }

        /// <summary>
        /// Undoes what LoginWithUsernameAndPwd disables and clears the typed credentials. It is
        /// called after an auth failure so the user can retry.
        /// </summary>
        public void ShowLoginControl()
        {
            if (Application.Current != null)
            {
                // Marshalled to the UI dispatcher so it works when called from a server callback
                // thread.
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                    {
                        loginGrid.Visibility = Visibility.Visible;
                        txtUsername.IsEnabled = true;
                        passwordBox.IsEnabled = true;
                        txtUsername.Text = "";
                        passwordBox.Password = "";
                        txtUsername.Focus();
                        btnLogin.IsEnabled = true;
                        btnGuestLogin.IsEnabled = true;
                        if (innerLogin != null)
                        {
                            innerLogin.button1.IsEnabled = true;
                        }
                    }));
            }
        }

        /// <summary>
        /// Reads "username|base64" from the per-user settings file. The second part is decrypted
        /// with Windows data protection for the current user, matching SaveUsernameAndPwd. It
        /// returns false only when an exception occurs. Window_Loaded ignores the result.
        /// </summary>
        internal bool GetLastUsernameAndPwd(out string username, out string pwd)
        {
            Util.Log("");
            // Defaults that survive a missing file, a content split that does not give exactly two
            // parts, or a failed decrypt.
            username = "guest";
            pwd = "guest";
            try
            {
                string str = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string path = str + "\\Braroza\\HQLoader\\userinfo.txt";
                Util.Log("Get username and pwd: file paht=" + path);
                if (File.Exists(path))
                {
                    FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                    int pos = (int)fs.Length;
                    byte[] content = new byte[fs.Length];
                    fs.Read(content, 0, pos);
                    fs.Close();

                    // A username containing '|' yields more than two parts, so the guest defaults
                    // are kept.
                    string message = System.Text.Encoding.Default.GetString(content);
                    string[] arr = message.Split('|');
                    if (arr.Length == 2)
                    {
                        // The password is decrypted before the username is assigned, so a
                        // decryption failure leaves both values at "guest".
                        pwd = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(arr[1]), null, DataProtectionScope.CurrentUser));
                        username = arr[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("exception:" + ex.Message);
                Console.WriteLine(ex.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the strUsername and strPassword fields, not the parameters. The file is
        /// overwritten on each call, and the password is encrypted for the current Windows user
        /// with no extra entropy.
        /// </summary>
        internal void SaveUsernameAndPwd(string username, string pwd)
        {
            try
            {
                string str = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                str = str + "\\Braroza";
                // Each folder level is created separately before the file is opened.
                if (!Directory.Exists(str))
                {
                    Directory.CreateDirectory(str);
                }
                str = str + "\\HQLoader";
                if (!Directory.Exists(str))
                {
                    Directory.CreateDirectory(str);
                }

                str = str + "\\userinfo.txt";
                Util.Log("Save username and pwd: file paht=" + str);
                FileStream fs = new FileStream(str, FileMode.Create, FileAccess.Write);
                // The null entropy and CurrentUser scope must match the Unprotect call in
                // GetLastUsernameAndPwd, or reading the file back fails.
                string pwdEncryted = Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(strPassword), null, DataProtectionScope.CurrentUser));

                StreamWriter sw = new StreamWriter(fs);
                sw.Write(strUsername + "|" + pwdEncryted);
                sw.Close();
                fs.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("exception:" + ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }
        #endregion 供使用SingleLogin代码且不使用插件的情况下，自定义登录界面，自动登录界面的功能

        /// <summary>
        /// 游客登录按钮，点击以后以游客方式登录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void btnGuestLogin_Click(object sender, RoutedEventArgs e)
        {
            Util.Log("点击了游客登录按钮，用户名为:" + txtUsername.Text);
            // When the session is already guest, the button acts as cancel and only hides the
            // window.
            if (API.GetUsername().Equals("guest"))
            {
                //tab切换为主框架时用于取消游客登录，直接Hide登录界面即可
                this.Hide();
            }
            else
                LoginWithUsernameAndPwd("guest", "guest");
        }

        /// <summary>
        /// 登录按钮，点击以用户名和密码方式登录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            Util.Log("点击了登录按钮，用户名为:" + txtUsername.Text);
            // Both fields are read at click time. The password is lowercased inside
            // LoginWithUsernameAndPwd.
            LoginWithUsernameAndPwd(txtUsername.Text, passwordBox.Password); 
        }

        /// <summary>
        /// Resets the step queue and the callback history, fills the queue in the order the steps
        /// must run, disables both buttons and starts the first step. Every later step is started
        /// from InitFinishedDelegate.
        /// </summary>
        public void LoginWithUsernameAndPwd(string aUsername, string aPassword)
        {
            // Because the password is lowercased, the auth server and the saved file both receive
            // the lowercase form. For example, "AbC1" is sent and stored as "abc1".
            strUsername = aUsername;
            //将密码转换为小写字母
            strPassword = aPassword.ToLower();

            Util.Log("登录 用户名:" + strUsername);
            // A guest login clears and disables the credential fields. ShowLoginControl enables
            // them again.
            if (strUsername == "guest")
            {
                txtUsername.Text = "";
                txtUsername.IsEnabled = false;
                passwordBox.Password = "";
                passwordBox.IsEnabled = false;
            }

            //按次序加入初始化函数
            initFunctionQueue.Clear();
            // Clearing both collections lets a retry start fresh. Otherwise, callbacks recorded
            // during the last attempt would be ignored.
            callingInitFinisheMethod.Clear();
            NewHQData.NewHQManager.isDuringLoginProcess = true;
            if (isNewInit)
            {
                // Steps marked false let the sequence continue on failure. Only the auth step is
                // created with true, so an auth failure halts the sequence.
                initFunctionQueue.Enqueue(new InitDelegateMsg(new InitDelegate(ConnectAutoUpdateServer), "获取更新信息", false));
            }
            // Auth server must be the first on! 
            initFunctionQueue.Enqueue(new InitDelegateMsg(new InitDelegate(ConnectAuthServer) , "登录认证服务器", true));
            // The quote and history steps read the username and token from plc.API after auth has
            // run, not from strUsername.
            initFunctionQueue.Enqueue(new InitDelegateMsg(new InitDelegate(ConnectFrontQuoteServer) ,  "登录行情服务器", false));
            initFunctionQueue.Enqueue(new InitDelegateMsg(new InitDelegate(ConnectHistoryServer) ,  "登录历史行情服务器",false));
            if (isNewInit)
            {
                initFunctionQueue.Enqueue(new InitDelegateMsg(new InitDelegate(InitCodeInfo) , "初始化股票和合约代码",false));
            }
            initFunctionQueue.Enqueue(new InitDelegateMsg(new InitDelegate(InitPluginManagerMethod) , "初始化插件",false));

            // The buttons stay disabled until ShowLoginControl runs after an auth failure.
            btnLogin.IsEnabled = false;
            btnGuestLogin.IsEnabled = false;
            // Only the first step is started here. Each following step starts when the previous
            // step's callback reaches InitFinishedDelegate.
            CallNextInit();
        }

        /// <summary>
        /// 判断自动更新时候，使用本地版本信息查询数据库
        /// </summary>
        void ConnectAutoUpdateServer()
		{
            Util.Log("");
			// The version sent for the update check can be overridden by Setting\version.txt.
			string localVersion = GetCurVersion();
            NewHQData.NewHQManager.TryUpdate(TryUpdateCallBack, localVersion);
        }

        /// <summary>
        /// 修改getversion的方式，首先从setting文件夹下读取version.txt文件，如果存在则读取里面的内容
        /// 如果不存在，读取singlelogin version信息
        /// </summary>
        /// <returns></returns>
        public static string GetCurVersion()
        {
            // The fallback for every rejected case is the file version of SingleLogin.dll.
            var fileVersionInfo = FileVersionInfo.GetVersionInfo("SingleLogin.dll");
            string exeBaseDir = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // Looked up in the Setting folder beside the process executable, not in the working
            // directory.
            string strVersionFile = exeBaseDir + @"\Setting\version.txt";
            if (File.Exists(strVersionFile))
            {
                FileStream fs = new FileStream(strVersionFile, FileMode.Open);
                StreamReader sr = new StreamReader(fs);
                string result = sr.ReadLine();
                sr.Close();
                fs.Close();

                // An empty file gives a null first line and falls back to the DLL version.
                if (result == null)
                {
                    return fileVersionInfo.FileVersion;
                }

                //检测格式是否错误
                string[] arrVersion = result.Split('.');
                // Requires exactly four dot-separated parts. For example, "1.2.3" falls back.
                if (arrVersion.Length != 4)
                {
                    return fileVersionInfo.FileVersion;
                }

                foreach (string v in arrVersion)
                {
                    int num = 0;
                    //是否包含非数字
                    if (!int.TryParse(v, out num))
                    {
                        return fileVersionInfo.FileVersion;
                    }

                    //检测是否有负数
                    if (num < 0)
                    {
                        return fileVersionInfo.FileVersion;
                    }
                }
                return result;
            }
            else
            {
                return fileVersionInfo.FileVersion;
            }
        }

        void ConnectAuthServer()
		{
			Util.Log("");
            // Registers the login, disconnect and kick-out callbacks together, so the disconnect
            // and kick-out handlers stay active after login.
            NewHQData.NewHQManager.LoginAuthServer(new NewHQData.NewHQManager.AuthServerLoginFeedbackCallBack(AuthServerLogon_CallBack), new NewHQData.NewHQManager.AuthServerDisconnectedCallBack(AuthServerDisconnectedCallBack), new NewHQData.NewHQManager.AuthServerKickoutCallBack(AuthServerKickOutCallBack), strUsername, strPassword);
		}

        /// <summary>
        /// 认证服务器被踢，和认证服务器断开连接回调.开线程执行
        /// 目前只在使用插件的情况下起作用，一个客户端只能维持一个和认证服务器的连接
        /// 再次登录会将先前连接踢下线
        /// </summary>
        /// <param name="msg"></param>
        void AuthServerKickOutCallBack(string msg)
        {
            // The session drops back to guest before the warning box is shown.
            HQClient4.MainWindow.Instance.LogOutAndLoginAsGuest();
            MessageBox.Show(msg, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// 认证服务器断开连接，和认证服务器断开连接回调.开线程执行
        /// </summary>
        /// <param name="msg"></param>
        void AuthServerDisconnectedCallBack(string msg)
        {
            Util.Log("和认证服务器的连接断开:Msg=" + msg);
            Util.Log("还处于登录界面中...");

            // The status text goes through the dispatcher. SetStatusMessageDelegate only enqueues,
            // so this is not needed for thread safety.
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    SetStatusMessageDelegate("与认证服务器的连接断开");
                }));
            }

            if (HQClient4.MainWindow.Instance != null)
            {
                HQClient4.MainWindow.Instance.SetConnectionString("未连接", true);
            }
        }

        /// <summary>
        /// Only the branches for 2 and -1 complete the update step. A result of 0 just updates the
        /// status text, and the step stays at the queue head until a later callback with a final
        /// result.
        /// </summary>
        void TryUpdateCallBack(int result, object o, string msg)
        {
            if (result == 2)
            {
                //没有更新包
                InitFinishedDelegate(true, msg);
            }
            else if (result == 1)
            {
                //有更新包,自动下载更新文件成功,杀死当前的程序重启
                if (Application.Current != null)
                {
                    // Shuts down the application, then starts AutoUpdater.exe from the
                    // executable's folder. No further step runs in this case.
                    Application.Current.Dispatcher.Invoke(new System.Action(() =>
                    {
                        System.Windows.Forms.MessageBox.Show("更新包下载完成，按确定更新程序");
                        Application.Current.Shutdown();
                        string str = Process.GetCurrentProcess().MainModule.FileName;
                        str = str.Remove(str.LastIndexOf('\\'));
                        str += @"\AutoUpdater.exe";
                        Util.Log("启动新的程序:" + str);
                        Process.Start(str);                        
                    }));
                }
            }
            else if (result == -1)
            {
                InitFinishedDelegate(false, msg);
            }
            else if (result == 0)
            {
                SetStatusMessageDelegate(msg);
            }
        }

        /// <summary>
        /// The UI work runs on the dispatcher. InitFinishedDelegate is called directly from this
        /// method because InitFinishedDelegate identifies each reporter by the calling method's
        /// frame.
        /// </summary>
        void AuthServerLogon_CallBack(bool bLogin, object o, string msg)
        {
            Util.Log("bLogin=" + bLogin + " msg=" + msg);
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    // Credentials are saved only after a successful non-guest login with the
                    // remember box ticked.
                    if (bLogin && !strUsername.ToLower().Equals("guest") && checkBox1.IsChecked == true)
                    {
                        SaveUsernameAndPwd(strUsername, strPassword);
                    }

                    if (!bLogin)
                    {
                        this.ShowLoginControl();
                    }

                    // An unticked box deletes the stored file whatever the login result, so the
                    // next load falls back to guest.
                    if (checkBox1.IsChecked == false)
                    {
                        DeleteUsernameAndPwd();
                    }

                    if (HQClient4.MainWindow.Instance != null)
                    {
                        if (bLogin)
                        {
                            HQClient4.MainWindow.Instance.SetConnectionString("已连接");
                        }
                        else
                        {
                            HQClient4.MainWindow.Instance.SetConnectionString("未连接");
                        }
                    }
                }));
            }
             InitFinishedDelegate(bLogin, msg);
        }

        /// <summary>
        /// Deletes only the file, leaving the folders. Missing folders end the method early.
        /// </summary>
        internal void DeleteUsernameAndPwd()
        {
            try
            {
                string str = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                str = str + "\\Braroza";
                if (!Directory.Exists(str))
                {
                    return;
                }
                str = str + "\\HQLoader";
                if (!Directory.Exists(str))
                {
                    return;
                }

                str = str + "\\userinfo.txt";
                if (File.Exists(str))
                {
                    File.Delete(str);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("exception:" + ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

		void ConnectFrontQuoteServer()
		{
            Util.Log("开始登录前置行情服务器");
            // Uses the username from plc.API, which the preceding auth step is expected to have
            // set.
            NewHQData.NewHQManager.LoginHQFrontServer(new NewHQData.NewHQManager.QuoteFrontLoginFeedbackCallBack(QuoteFrontServerLogon_CallBack), plc.API.GetUsername());
		}

        void ConnectHistoryServer()
        {
            NewHQData.NewHQManager.LoginHistoryServer(new NewHQData.NewHQManager.HisQuoteLoginFeedbackCallBack(HisServerLogon_CallBack), plc.API.GetUsername(), plc.API.GetToken());
        }

        /// <summary>
        /// The quote, history and code-info callbacks differ only by method name. That name is how
        /// InitFinishedDelegate tells their reports apart.
        /// </summary>
        void QuoteFrontServerLogon_CallBack(bool bLogin, object o, string msg)
        {
            Util.Log("bLogin=" + bLogin + " msg=" + msg);
            InitFinishedDelegate(bLogin, msg);
        }

        void HisServerLogon_CallBack(bool bLogin,object o,string msg)
        {
            Util.Log("bLogin=" + bLogin + " msg=" + msg);
            InitFinishedDelegate(bLogin, msg);
        }

        void InitCodeInfo()
        {
            Util.Log("");
            NewHQData.NewHQManager.InitCodeInfo(new NewHQData.NewHQManager.CodeInfoInitFinishCallBack(CodeInfoInitFinish_CallBack));
        }

        void CodeInfoInitFinish_CallBack(bool bLogin, object o, string msg)
        {
            Util.Log("bLogin=" + bLogin + " msg=" + msg);
            InitFinishedDelegate(bLogin, msg);
        }

		void InitPluginManagerMethod()
		{
			Util.Log("InitPluginManagerMethod");
            // The value passed to PluginManager.Init is the username, not plc.API.GetToken.
            string token = plc.API.GetUsername();

            // The plugin manager also receives SetStatusMessageDelegate, so its progress text goes
            // through the same status queue.
            plm.PluginManager.Init(token, new plm.PluginManager.InitFinishedDelegate(PluginInitFinishedDelegate), new plm.PluginManager.SetStatusMessageDelegate(SetStatusMessageDelegate), new plm.PluginManager.PluginNotUseDelegate(PluginNotUseDelegate));
        }

        /// <summary>
        /// 插件权限初始化之后有部分插件没有权限，交由主窗口处理
        /// </summary>
        /// <param name="notusedPluginDict"></param>
        void PluginNotUseDelegate(Dictionary<String, plm.PluginInfo> notusedPluginDict)
        {
            if (HQClient4.MainWindow.Instance != null)
            {
                // The plugins without rights are handed to the main window only when one exists.
                HQClient4.MainWindow.Instance.ProcessLostRightsPlugins(notusedPluginDict);
            }
        }

        void PluginInitFinishedDelegate(bool isSuccess,string msg)
        {
            if (isSuccess)
            {
                Util.Log("插件权限初始化成功");
                if (HQClient4.MainWindow.Instance != null)
                {
                    // Rebuilds the plugin menu only on success. Either outcome is still reported
                    // to InitFinishedDelegate.
                    HQClient4.MainWindow.Instance.InitPluginMenuItemAgain();
                }
            }

            InitFinishedDelegate(isSuccess, msg);
        }

        /// <summary>
        /// 自动更新完成的时候copy自动更新的exe文件到mainwindow.exe的同级目录下面
        /// </summary>
        void CopyAndDeleteAutoupdateFile()
        {
            Util.Log("CopyAndDeleteAutoupdateFile");
            // Moves AutoUpdater.exe and its .pdb from the Data subfolder up to the base directory.
            // Each file has its own try block, so a failure on the first file does not skip the
            // second.
            string sourceFile1 = AppDomain.CurrentDomain.BaseDirectory + @"Data/AutoUpdater.exe";
            string destFile1 = AppDomain.CurrentDomain.BaseDirectory + @"AutoUpdater.exe";
            try
            {
                if (!File.Exists(sourceFile1))
                {
                    Util.Log("不存在" + sourceFile1 + " 无需复制");
                }
                else
                {
                    // The destination is deleted first because File.Copy without overwrite throws
                    // when the target exists. File.Delete does nothing when the file is absent.
                    File.Delete(destFile1);
                    File.Copy(sourceFile1, destFile1);
                    File.Delete(sourceFile1);
                    Util.Log("成功移动文件 AutoUpdater.exe");
                }
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
            }


            string sourceFile2 = AppDomain.CurrentDomain.BaseDirectory + @"Data/AutoUpdater.pdb";
            string destFile2 = AppDomain.CurrentDomain.BaseDirectory + @"AutoUpdater.pdb";
            try
            {
                if (!File.Exists(sourceFile2))
                {
                    Util.Log("不存在" + sourceFile2 + " 无需复制");
                }
                else
                {
                    File.Delete(destFile2);
                    File.Copy(sourceFile2, destFile2);
                    File.Delete(sourceFile2);
                    Util.Log("成功移动文件 AutoUpdater.pdb");
                }
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
        }

        /// <summary>
        /// 重载回调函数 主要用于在某一个初始化回调函数中执行回调函数,有以下说明：
        /// 可能会存在初始化调用过程中又进入一次auth服务器调用的问题
        /// 修改方式：调用的同时判断该函数是否已经调用过，如果调用过则暂时停止调用，如果登录过程中调用过该函数且成功，则不需要重复调用
        /// 失败的情况需要考虑关键性初始化,存在之前调用之后失败了但是初始化没有跳过，导致初始化越来越多
        /// </summary>
        /// <param name="isSuccess"></param>
        /// <param name="msg"></param>
        void InitFinishedDelegate(bool isSuccess, string msg)
		{
            //检测堆栈中的上一个调用的函数
            StackTrace ss = new StackTrace(true);
            // Frame 1 is the method that called InitFinishedDelegate, such as
            // Login.HisServerLogon_CallBack. This works only if each callback calls
            // InitFinishedDelegate directly, not from a lambda or a shared helper.
            StackFrame sf = ss.GetFrame(1);
            MethodBase method = sf.GetMethod();
            string theLastCallingFuncLocation = method.DeclaringType.ToString() + "." + method.Name;
            Util.Log("isSuccess=" + isSuccess + " msg=" + msg);
            Util.Log("堆栈中的上一个调用的函数为:" + theLastCallingFuncLocation);

            //针对一个初始化过程中会多次调用相同的初始化方法的做出以下条件修改：
            //1 同一个回调函数再次调用，且上次调用是成功的，直接return
            //2 上次调用失败，若队首是关键性初始化则继续，否则直接return
            bool isAddInCallingInitQueue = true;
            // Returns early when this caller has already succeeded. If it failed before, the
            // method continues only when the queue head is a stop-on-fail step, and in that case
            // the caller is not recorded again.
            for (int i = 0; i < callingInitFinisheMethod.Count; i++)
            {
                CallingMethodStatus cms = callingInitFinisheMethod[i];
                if (cms.callingInitFinisheMethod.Equals(theLastCallingFuncLocation))
                {
                    Util.Log("发现了和上一个调用的函数相同的函数 此时initFunctionQueue队列中元素的个数为:" + initFunctionQueue.Count);
                    if (cms.isSuccess)
                    {//1 连续初始化回调调用相同方法，上次调用是成功的情况
                        isAddInCallingInitQueue = false;
                        Util.Log("该调用函数已经调用过此方法了，且上一次调用时，状态是成功的。现在不做处理");
                        return;
                    }
                    else
                    {//上次调用是失败的情况
                        // With an empty queue, a repeated report from a failed caller is dropped.
                        if (initFunctionQueue.Count > 0)
                        {
                            // The head is the step whose callback is now reporting, because
                            // CallNextInit peeks without removing it.
                            InitDelegateMsg idmFirst = initFunctionQueue.Peek();
                            //此次调用是关键性初始化，停止初始化过程
                            if (idmFirst.isStopOnFail)
                            {
                                Util.Log("InitDelegateMsg 是关键初始化方法，且此次初始化失败，该情况主要针对登录后失败 ，重复登录的问题");
                                isAddInCallingInitQueue = false;
                                break;
                            }
                            else
                            {
                                Util.Log("该调用函数已经调用过此方法了，且上一次调用时，状态是失败的。现在不做处理");
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                }
            }
            // A caller is recorded with its outcome the first time it reports. Later reports are
            // then filtered by the loop above.
            if (isAddInCallingInitQueue)
            {
                callingInitFinisheMethod.Add(new CallingMethodStatus(theLastCallingFuncLocation, isSuccess));
            }

            Util.Log("isSuccess=" + isSuccess + " msg=" + msg);
            // Reached when a callback reports after the sequence has finished or stopped.
            if (initFunctionQueue.Count == 0)
            {
                Util.Log("错误，初始化函数队列为空");
                return;
            }

            //从队列中Dequeue出的InitDelegateMsg是之前进行过调用，并且此回调函数已经回调过的函数
            InitDelegateMsg initDelegateMsg = initFunctionQueue.Dequeue();
            // The step that just reported is removed, so the next Peek in CallNextInit sees the
            // following step.
            if (initDelegateMsg == null)
            {
                Util.Log("初始化函数队列出队错误，队首元素为空");
                return;
            }
            // The callback message replaces the step's loading text in the status area.
            Util.Log("初始化函数为:" + initDelegateMsg);

            //更新状态信息
            SetStatusMessageDelegate(msg);

            //如果本次初始化失败，并且不继续登录的话直接返回
            if (!isSuccess && initDelegateMsg.isStopOnFail)
            {
                // The failed step has already been removed and nothing more is started. The
                // buttons stay disabled unless ShowLoginControl re-enables them.
                Util.Log("初始化失败，直接停止初始化");
                return;
            }
            //返回false的时候说明初始化函数队列已经完全执行了
            else if (!this.CallNextInit())
            {
                // A failed optional step still reaches this point, so, for example, a
                // history-server failure does not block entering the main window.
                Util.Log("全部初始化完毕，进入主界面");

                //将AutoUpdater.exe移到和Mainwindow同级的目录下
                this.CopyAndDeleteAutoupdateFile();
                //清空登录过程状态
                NewHQData.NewHQManager.isDuringLoginProcess = false;
                // The callback history is cleared here as well as at the start of each login.
                callingInitFinisheMethod.Clear();

                //隐藏登录界面       
                HideSingleLogin();

                // Re-logins from an existing session notify plugins with the name and a guest
                // flag, then update the menu. A first login opens the main window instead.
                if (isNewInit == false)
                {
                    string username = NewHQData.NewHQManager.GetUsername();
                    API.NotifyAllLoadedPlugin(1, username, username.Equals("guest"));
                    HQClient4.MainWindow.Instance.ChangeMenuByUsername();
                }
                else
                {
                    //进入主界面
                    new Thread(EnterMainWindow) { IsBackground = true }.Start();
                }

            }
        }

        /// <summary>
        /// Starts the head step and shows its start text as a loading message. It returns false
        /// only when the queue is empty, which InitFinishedDelegate treats as completion.
        /// </summary>
        bool CallNextInit()
        {
            Util.Log("剩余需要初始化的函数个数为:" + initFunctionQueue.Count);
            if (initFunctionQueue.Count > 0)
            {
                InitDelegateMsg initDelegateMsg = initFunctionQueue.Peek();
                Util.Log("initDelegateMsg=" + initDelegateMsg.ToString());
                SetStatusMessageDelegate(initDelegateMsg.startInitMsg, true);
                // The step stays queued while it runs. Its callback removes it.
                initDelegateMsg.CallInit();
                return true;
            }
            else
            {
                return false;
            }
        }

        void HideSingleLogin()
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    this.Hide();
                    if (innerLogin != null)
                    {
                        innerLogin.Hide();
                    }
                }));
            }
        }

        /// <summary>
        /// Runs on a background thread. The main window is shown modally through the dispatcher, so
        /// this thread waits until the main window closes.
        /// </summary>
        void EnterMainWindow()
        {
            Util.Log("开始进入主窗口 HQClient4");
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    //对话框模式，由于mainwindow.xaml设置了全屏属性和退出时Shoutdown的属性
                    //当没有任何主窗口时，才会shoutdown
                    HQClient4.MainWindow mw = new HQClient4.MainWindow();
                    mw.ShowDialog();
                }));
            }
        }

        #region 单一登录界面状态处理
        /// <summary>
        /// Loops forever on the status thread. A plain message is shown once. A loading message is
        /// redrawn every 200 ms with one more leading space and trailing dot, until another message
        /// is queued.
        /// </summary>
        void StatusMsgThreadProc()
        {
            while (true)
            {
                StatusMsg statusMsg = statusMsgSynQueue.Dequeue();
                if (!statusMsg.isLoading)
                {
                    SetStatusMessage_inner(statusMsg.msg);
                }
                else
                {
                    int iCount = 0;
                    string curStatusMsg = statusMsg.msg;
                    while (statusMsgSynQueue.Count() == 0)
                    {
                        curStatusMsg = " " + curStatusMsg + ".";
                        iCount++;
                        SetStatusMessage_inner(curStatusMsg);
                        // After ten steps the text resets. Starting from "A", it grows as " A.",
                        // then "  A..", and so on. The cycle repeats about every two seconds.
                        if (iCount == 10)
                        {
                            curStatusMsg = statusMsg.msg;
                            iCount = 0;
                        }
                        Thread.Sleep(200);
                    }
                }
            }
        }

        public class StatusMsg
        {
            public string msg;
            public bool isLoading;
        }

        /// <summary>
        /// Fed by SetStatusMessageDelegate and drained only by StatusMsgThreadProc.
        /// </summary>
        BrarozaCommon.SynQueue<StatusMsg> statusMsgSynQueue = new BrarozaCommon.SynQueue<StatusMsg>();
        /// <summary>
        /// Can be called from any thread because it only enqueues. The first call starts the
        /// background drawing thread.
        /// </summary>
        internal void SetStatusMessageDelegate(string msg, bool isLoading = false)
        {
            if (statusMsgThread == null)
            {
                statusMsgThread = new Thread(new ThreadStart(StatusMsgThreadProc));
                statusMsgThread.IsBackground = true;
                statusMsgThread.Start();
            }
            StatusMsg statusMsg = new StatusMsg();
            statusMsg.msg = msg;
            statusMsg.isLoading = isLoading;
            statusMsgSynQueue.Enqueue(statusMsg, false);
        }

        /// <summary>
        /// Writes the text to this window's label and the inner login label. During a non-initial
        /// login, it also updates the main window status bar.
        /// </summary>
        void SetStatusMessage_inner(string msg)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    txtInfo.Content = msg;
                    if (innerLogin != null)
                    {
                        innerLogin.label3.Content = msg;
                    }

                    //非单一登录界面才会使用状态条
                    if (!isNewInit && HQClient4.MainWindow.Instance != null)
                    {
                        HQClient4.MainWindow.Instance.SetStatus(msg);
                    }
                }));
            }
        }
        
        #endregion

        private void checkBox1_Unchecked(object sender, RoutedEventArgs e)
        {
            // Deletes immediately only while a login is running. Otherwise,
            // AuthServerLogon_CallBack deletes the file at the end of the next login.
            if (!btnLogin.IsEnabled)
                DeleteUsernameAndPwd();
        }

        /// <summary>
        /// Environment.Exit ends the process at once, with no window closing or shutdown handlers
        /// from the WPF application.
        /// </summary>
        private void LoginClose_Click(object sender, RoutedEventArgs e)
        {
            //直接退出，将不会弹出退出确认框
            Environment.Exit(0);
        }

        private void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// One entry per reporting callback in the current login. callingInitFinisheMethod holds
        /// the caller's type and method name.
        /// </summary>
        private class CallingMethodStatus
        {
            public string callingInitFinisheMethod;
            public bool isSuccess;

            public CallingMethodStatus(string aCallingInitMehtod, bool aIsSuccess)
            {
                callingInitFinisheMethod = aCallingInitMehtod;
                isSuccess = aIsSuccess;
            }
        }

        /// <summary>
        /// One queued start-up step: the method that starts the work, the text shown while it runs,
        /// and whether a failure halts the sequence.
        /// </summary>
        private class InitDelegateMsg
        {
            public InitDelegate initDelegate;
            public string startInitMsg;
            public bool isStopOnFail;

            public InitDelegateMsg(InitDelegate aInitDelegate, string aStartInitMsg, bool aIsStopOnFail)
            {
                initDelegate = aInitDelegate;
                startInitMsg = aStartInitMsg;
                isStopOnFail = aIsStopOnFail;
            }

            public void CallInit()
            {
                if (initDelegate != null)
                {
                    initDelegate();
                }
            }

            /// <summary>
            /// Used only in log output, formatted as [delegate][start text][stop flag].
            /// </summary>
            public override string ToString()
            {
                string str = "[";
                if (initDelegate != null)
                {
                    str += initDelegate.ToString();
                }
                str = str + "][" + startInitMsg + "][" + isStopOnFail + "]";
                return str;
            }
        }

        /// <summary>
        /// Steps take no arguments and return nothing. They report their result later through
        /// InitFinishedDelegate.
        /// </summary>
        private delegate void InitDelegate();
	}
}
