// 桩程序（stand-in）：代替厂商的认证服务器、前置行情服务器、历史行情服务器、代码服务器和更新服务器，
// 只在本机回环地址上监听。数据文件在它旁边：users.txt（用户名|密码|可用插件,以逗号分隔）、codes.txt（代码,名称），
// 以及更新包目录 update/（版本号在 update/Setting/version.txt 中）。
// 协议：每个请求一行，字段以 '|' 分隔；答 "OK|数据..." 或 "ERR|原因"。LOGIN 的连接即会话，保持打开，
// 同一账号（游客除外）再次登录时向之前的会话发 "KICK|原因" 并关闭它。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HQServer
{
    public class Server
    {
        class Session
        {
            public string name;
            public string token;
            public TcpClient client;
            public StreamWriter writer;
        }

        readonly TcpListener listener;
        readonly string dataDir;
        readonly List<Session> sessions = new List<Session>();

        public Server(int port, string dataDir)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.dataDir = dataDir;
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), AppContext.BaseDirectory);
            server.Start();
            Console.WriteLine("HQServer 在 127.0.0.1:" + args[0] + " 上监听，按回车键退出");
            Console.ReadLine();
            server.Stop();
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        //停止监听
                        return;
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 停止监听并关闭所有会话
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (sessions)
            {
                foreach (Session s in sessions)
                {
                    s.client.Close();
                }
                sessions.Clear();
            }
        }

        void Serve(TcpClient client)
        {
            Session session = new Session { client = client };
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                session.writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                string line = reader.ReadLine();
                if (line == null)
                {
                    return;
                }
                lock (sessions)
                {
                    string reply;
                    try
                    {
                        reply = string.Join("|", new[] { "OK" }.Concat(Handle(line.Split('|'), session)));
                    }
                    catch (Exception ex)
                    {
                        reply = "ERR|" + ex.Message;
                    }
                    session.writer.WriteLine(reply);
                }
                if (session.token != null)
                {
                    //会话保持到客户端关闭连接
                    while (reader.ReadLine() != null)
                    {
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                lock (sessions)
                {
                    sessions.Remove(session);
                }
                client.Close();
            }
        }

        IEnumerable<string> Handle(string[] fields, Session session)
        {
            switch (fields[0])
            {
                case "LOGIN":
                    {
                        string[] user = FindUser(fields[1]);
                        if (user == null || user[1] != fields[2])
                        {
                            throw new Exception("用户名或密码错误");
                        }
                        if (fields[1] != "guest")
                        {
                            foreach (Session old in sessions.Where(s => s.name == fields[1]).ToList())
                            {
                                old.writer.WriteLine("KICK|您的账号已在其他地方登录");
                                old.client.Close();
                                sessions.Remove(old);
                            }
                        }
                        session.name = fields[1];
                        session.token = Guid.NewGuid().ToString("N");
                        sessions.Add(session);
                        return new[] { session.token };
                    }
                case "REGISTER":
                    if (fields[1].Length == 0 || FindUser(fields[1]) != null)
                    {
                        throw new Exception("用户名 " + fields[1] + " 已存在或为空");
                    }
                    File.AppendAllText(Path.Combine(dataDir, "users.txt"), fields[1] + "|" + fields[2] + "|" + Environment.NewLine);
                    return new string[0];
                case "FRONT":
                    if (!sessions.Any(s => s.name == fields[1]))
                    {
                        throw new Exception("用户 " + fields[1] + " 没有登录认证服务器");
                    }
                    return new string[0];
                case "HISTORY":
                    if (!sessions.Any(s => s.name == fields[1] && s.token == fields[2]))
                    {
                        throw new Exception("令牌无效");
                    }
                    return new string[0];
                case "CODES":
                    return File.ReadAllLines(Path.Combine(dataDir, "codes.txt")).Where(l => l.Trim().Length > 0);
                case "RIGHTS":
                    {
                        string[] user = FindUser(fields[1]) ?? throw new Exception("用户 " + fields[1] + " 不存在");
                        return user[2].Split(',', StringSplitOptions.RemoveEmptyEntries);
                    }
                case "UPDATE":
                    return FindUpdate(fields[1]);
                case "FILE":
                    return new[] { Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dataDir, "update", fields[1]))) };
                default:
                    throw new Exception("未知的请求 " + fields[0]);
            }
        }

        string[] FindUser(string name)
        {
            return File.ReadAllLines(Path.Combine(dataDir, "users.txt")).Select(l => l.Split('|')).FirstOrDefault(u => u.Length == 3 && u[0] == name);
        }

        /// <summary>
        /// update/Setting/version.txt 的版本比 localVersion 新时，答版本号和更新包的各个文件（相对 update/ 的路径）
        /// </summary>
        IEnumerable<string> FindUpdate(string localVersion)
        {
            string dir = Path.Combine(dataDir, "update");
            string versionFile = Path.Combine(dir, "Setting", "version.txt");
            if (!File.Exists(versionFile))
            {
                return new string[0];
            }
            string version = File.ReadLines(versionFile).First().Trim();
            if (Version.Parse(version) <= Version.Parse(localVersion))
            {
                return new string[0];
            }
            return new[] { version }.Concat(Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(dir, p).Replace('\\', '/')));
        }
    }
}
