/*
 * Base class for tests that run against a live HQServer. Each instance writes users and codes into
 * its own temp folder, picks a free loopback port, points Setting/server.txt in the base directory
 * at it, calls NewHQManager.Init and then starts the server; Dispose stops the server and deletes
 * the folder. Wait turns callback-style calls into blocking ones. Parallel runs are disabled
 * because every test rewrites the same server.txt.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using NewHQData;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// 每个测试在测试选定的回环端口上启动一个 HQServer，并让 Setting/server.txt 指向它
    /// </summary>
    public abstract class HQTest : IDisposable
    {
        protected readonly string dataDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        protected readonly int port;
        protected readonly HQServer.Server server;

        protected HQTest()
        {
            Directory.CreateDirectory(dataDir);
            // Each line is name|password|plugins: guest has no plugin rights, and admin may use
            // Quote.
            File.WriteAllText(Path.Combine(dataDir, "users.txt"), "guest|guest|\nadmin|123456|Quote\n");
            File.WriteAllText(Path.Combine(dataDir, "codes.txt"), "600000,浦发银行\nIF2612,沪深300股指期货2612\n");

            // Port 0 lets the system choose a free port, and the probe is stopped so the server
            // can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string setting = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setting");
            Directory.CreateDirectory(setting);
            File.WriteAllText(Path.Combine(setting, "server.txt"), "127.0.0.1:" + port);
            NewHQManager.Init();
            server = new HQServer.Server(port, dataDir);
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(dataDir, true);
        }

        /// <summary>
        /// 调用 start，等待它的回调给出结果
        /// </summary>
        protected static T Wait<T>(Action<TaskCompletionSource<T>> start)
        {
            TaskCompletionSource<T> result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            start(result);
            // Fails with 没有回调 after ten seconds instead of hanging when no callback comes.
            Assert.True(result.Task.Wait(10000), "没有回调");
            return result.Task.Result;
        }

        protected static (bool, string) LoginAuth(string user, string password)
        {
            return Wait<(bool, string)>(t => NewHQManager.LoginAuthServer((ok, o, msg) => t.SetResult((ok, msg)), msg => { }, msg => { }, user, password));
        }
    }
}
