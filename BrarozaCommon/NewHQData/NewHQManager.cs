/*
 * Client side of a line-based TCP protocol with the quote servers. Each public call starts a
 * background thread, either through Call or directly, and reports through the given delegate on
 * that thread, so UI callers must move back to their own thread. Request opens a fresh connection
 * for each question, and Send writes one '|'-joined UTF-8 line and parses one reply line. The auth
 * login differs: its connection stays open, and a watcher thread turns its end into a kickout or
 * disconnect callback. Init must run first, since every connection uses the host and port it
 * reads.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrarozaCommon;

namespace NewHQData
{
    /// <summary>
    /// 行情客户端和服务器（认证、前置行情、历史行情、代码、更新）的通讯。
    /// 每个调用立即返回，在后台线程中通过回调给出结果
    /// </summary>
    public static class NewHQManager
    {
        public delegate void AuthServerLoginFeedbackCallBack(bool isSuccess, object o, string msg);
        public delegate void AuthServerDisconnectedCallBack(string msg);
        public delegate void AuthServerKickoutCallBack(string msg);
        public delegate void QuoteFrontLoginFeedbackCallBack(bool isSuccess, object o, string msg);
        public delegate void HisQuoteLoginFeedbackCallBack(bool isSuccess, object o, string msg);
        public delegate void CodeInfoInitFinishCallBack(bool isSuccess, object o, string msg);
        public delegate void RegisterCallBack(bool isSuccess, object o, string msg);
        /// <param name="result">2 没有更新，1 更新包下载完成，-1 失败，0 进度消息</param>
        public delegate void TryUpdateCallBack(int result, object o, string msg);

        public static bool isDuringLoginProcess = false;

        /// <summary>
        /// 股票和合约代码，每项为 codes 的一行："代码,名称"
        /// </summary>
        public static string[] codeInfo = new string[0];

        static string host;
        static int port;
        /// <summary>
        /// Guards authClient, username and token, which login threads and the session watcher touch
        /// concurrently.
        /// </summary>
        static readonly object authLock = new object();
        static TcpClient authClient = null;
        static string username = "";
        /// <summary>
        /// Token from the last successful auth login, read through API.GetToken.
        /// </summary>
        internal static string token = "";

        /// <summary>
        /// 从程序目录下的 Setting/server.txt 读取服务器地址，格式为 host:port
        /// </summary>
        public static void Init()
        {
            Util.Log("");
            string address = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setting", "server.txt")).Trim();
            // The address is split at the last colon, so "hq.local:9000" gives host "hq.local" and
            // port 9000.
            int pos = address.LastIndexOf(':');
            host = address.Substring(0, pos);
            port = int.Parse(address.Substring(pos + 1));
        }

        public static string GetUsername()
        {
            return username;
        }

        public static void LoginAuthServer(AuthServerLoginFeedbackCallBack feedback, AuthServerDisconnectedCallBack disconnected, AuthServerKickoutCallBack kickout, string user, string password)
        {
            Util.Log("user=" + user);
            //先关闭本客户端之前的认证连接，这不是断开连接
            lock (authLock)
            {
                // authClient is cleared before the close so the old watcher sees it is no longer
                // current and returns without firing disconnected or kickout.
                if (authClient != null)
                {
                    authClient.Close();
                    authClient = null;
                }
            }
            Call(() =>
            {
                TcpClient client = Connect();
                StreamReader reader;
                string[] reply;
                try
                {
                    // The first reply field after OK is kept as the session token.
                    reply = Send(client, out reader, "LOGIN", user, password);
                }
                catch
                {
                    // The connection is kept only on success; the rethrow lets Call report the
                    // error message.
                    client.Close();
                    throw;
                }
                lock (authLock)
                {
                    // Stored under the lock that WatchAuthSession checks, so only the watcher of
                    // this client may later clear it.
                    authClient = client;
                    username = user;
                    token = reply[0];
                }
                // The reader from the login exchange is passed on, so the watcher keeps reading
                // the same buffered stream.
                new Thread(() => WatchAuthSession(client, reader, disconnected, kickout)) { IsBackground = true }.Start();
                return "登录认证服务器成功";
            }, (ok, msg) => feedback(ok, null, msg));
        }

        /// <summary>
        /// 认证连接即会话：服务器发来踢下线消息时调用 kickout，连接断开时调用 disconnected，只调用一次
        /// </summary>
        static void WatchAuthSession(TcpClient client, StreamReader reader, AuthServerDisconnectedCallBack disconnected, AuthServerKickoutCallBack kickout)
        {
            string line;
            try
            {
                // Blocks until the server sends one line or the connection ends; any line ends the
                // session, and a read error counts as end of stream.
                line = reader.ReadLine();
            }
            catch (Exception)
            {
                line = null;
            }
            lock (authLock)
            {
                // A replaced or closed connection belongs to a newer login, so nothing is reported
                // for it.
                if (authClient != client)
                {
                    return;
                }
                authClient = null;
            }
            client.Close();
            // "KICK|reason" passes "reason" to kickout; any other line, end of stream or error
            // reports a disconnect.
            if (line != null && line.StartsWith("KICK|"))
            {
                kickout(line.Substring(5));
            }
            else
            {
                disconnected("与认证服务器的连接断开");
            }
        }

        public static void LoginHQFrontServer(QuoteFrontLoginFeedbackCallBack feedback, string user)
        {
            Call(() =>
            {
                Request("FRONT", user);
                return "登录行情服务器成功";
            }, (ok, msg) => feedback(ok, null, msg));
        }

        public static void LoginHistoryServer(HisQuoteLoginFeedbackCallBack feedback, string user, string aToken)
        {
            Call(() =>
            {
                Request("HISTORY", user, aToken);
                return "登录历史行情服务器成功，令牌:" + aToken;
            }, (ok, msg) => feedback(ok, null, msg));
        }

        public static void InitCodeInfo(CodeInfoInitFinishCallBack feedback)
        {
            Call(() =>
            {
                // Each reply field is one "code,name" entry and a bare "OK" gives an empty array;
                // on failure codeInfo keeps its previous value, which the callback still receives.
                codeInfo = Request("CODES");
                return "初始化股票和合约代码完成，共" + codeInfo.Length + "个";
            }, (ok, msg) => feedback(ok, codeInfo, msg));
        }

        public static void Register(string user, string password, RegisterCallBack feedback)
        {
            Call(() =>
            {
                // Only the password is lowercased before sending; the username goes as typed.
                Request("REGISTER", user, password.ToLower());
                return "注册成功，请登录";
            }, (ok, msg) => feedback(ok, null, msg));
        }

        /// <summary>
        /// 向更新服务器查询比 localVersion 新的版本，有则把更新包的文件下载到程序目录下的 Data/ 中
        /// </summary>
        public static void TryUpdate(TryUpdateCallBack callback, string localVersion)
        {
            new Thread(() =>
            {
                try
                {
                    // A bare "OK" means no newer version; otherwise field 0 names the package and
                    // the remaining fields are file paths relative to Data/.
                    string[] update = Request("UPDATE", localVersion ?? "");
                    if (update.Length == 0)
                    {
                        callback(2, null, "已是最新版本");
                        return;
                    }
                    // Example: "OK|v2|a.dll|sub/b.dat" writes Data/a.dll and Data/sub/b.dat, each
                    // fetched as Base64 by its own FILE request, reports 0 twice and then 1 with
                    // "v2".
                    for (int i = 1; i < update.Length; i++)
                    {
                        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", update[i]);
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        File.WriteAllBytes(file, Convert.FromBase64String(Request("FILE", update[i])[0]));
                        callback(0, null, "下载更新文件 " + update[i]);
                    }
                    callback(1, update[0], "更新包 " + update[0] + " 下载完成");
                }
                catch (Exception ex)
                {
                    // Files written before a failure stay in place; the callback gets -1 with the
                    // exception message.
                    callback(-1, null, "更新失败:" + ex.Message);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 在后台线程中执行 work，成功时以它返回的消息回调，失败时以异常的消息回调
        /// </summary>
        static void Call(Func<string> work, Action<bool, string> feedback)
        {
            new Thread(() =>
            {
                bool ok = true;
                string msg;
                try
                {
                    // Any exception, including the IOException from Connect, becomes a failure
                    // whose message is the exception text.
                    msg = work();
                }
                catch (Exception ex)
                {
                    ok = false;
                    msg = ex.Message;
                }
                feedback(ok, msg);
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 一问一答的请求：发送一行，以 '|' 分隔各字段；服务器答 "OK|数据..." 或 "ERR|原因"，返回 OK 之后的数据
        /// </summary>
        internal static string[] Request(params string[] fields)
        {
            using (TcpClient client = Connect())
            {
                StreamReader reader;
                return Send(client, out reader, fields);
            }
        }

        static TcpClient Connect()
        {
            try
            {
                return new TcpClient(host, port);
            }
            catch (SocketException)
            {
                // Socket errors are rethrown with the configured address, so the callback message
                // shows which server could not be reached.
                throw new IOException("无法连接服务器 " + host + ":" + port);
            }
        }

        static string[] Send(TcpClient client, out StreamReader reader, params string[] fields)
        {
            NetworkStream stream = client.GetStream();
            // Fields are joined with '|' and ended with a newline; ("LOGIN","u","p") sends
            // "LOGIN|u|p\n".
            byte[] request = Encoding.UTF8.GetBytes(string.Join("|", fields) + "\n");
            stream.Write(request, 0, request.Length);
            reader = new StreamReader(stream, Encoding.UTF8);
            string line = reader.ReadLine();
            if (line == null)
            {
                throw new IOException("服务器断开了连接");
            }
            // "OK|a|b" returns [a, b] and "OK" an empty array; "ERR|bad" throws with "bad", and a
            // reply that is not OK and has no '|' throws with the whole line.
            string[] reply = line.Split('|');
            if (reply[0] != "OK")
            {
                throw new Exception(reply.Length > 1 ? reply[1] : line);
            }
            return reply[1..];
        }
    }
}
