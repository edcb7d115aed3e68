/*
 * Drives NewHQManager's login, kick, disconnect, code and registration calls against the HQServer
 * started by HQTest, reading each outcome from its callback through Wait.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using NewHQData;
using Xunit;

namespace Tests
{
    public class NewHQManagerTests : HQTest
    {
        [Fact]
        public void LoginChainChecksPasswordThenLogsInToQuoteAndHistory()
        {
            Assert.Equal((false, "用户名或密码错误"), LoginAuth("admin", "wrong"));
            // An empty name fails the same way as a wrong password, since users.txt holds no user
            // with that name.
            Assert.Equal((false, "用户名或密码错误"), LoginAuth("", ""));

            Assert.True(LoginAuth("admin", "123456").Item1);
            Assert.Equal("admin", plc.API.GetUsername());
            string token = plc.API.GetToken();
            Assert.NotEqual("", token);

            // The server accepts FRONT only for a name that has an open auth session, so admin
            // succeeds and nobody fails.
            Assert.True(Wait<bool>(t => NewHQManager.LoginHQFrontServer((ok, o, msg) => t.SetResult(ok), "admin")));
            Assert.False(Wait<bool>(t => NewHQManager.LoginHQFrontServer((ok, o, msg) => t.SetResult(ok), "nobody")));
            Assert.Equal("登录历史行情服务器成功，令牌:" + token, Wait<string>(t => NewHQManager.LoginHistoryServer((ok, o, msg) => t.SetResult(msg), "admin", token)));
        }

        [Fact]
        public void SecondLoginOfSameAccountKicksTheFirstAndStalesItsToken()
        {
            TaskCompletionSource<string> kicked = new TaskCompletionSource<string>();
            TaskCompletionSource<string> disconnected = new TaskCompletionSource<string>();
            Assert.True(Wait<bool>(t => NewHQManager.LoginAuthServer((ok, o, msg) => t.SetResult(ok), msg => disconnected.SetResult(msg), msg => kicked.SetResult(msg), "admin", "123456")));
            string staleToken = plc.API.GetToken();

            using (TcpClient other = new TcpClient("127.0.0.1", port))
            {
                StreamWriter writer = new StreamWriter(other.GetStream()) { AutoFlush = true };
                writer.Write("LOGIN|admin|123456\n");
                // This raw second LOGIN makes the server send KICK to the first session, close it
                // and drop it from its session list.
                Assert.StartsWith("OK|", new StreamReader(other.GetStream()).ReadLine());

                Assert.True(kicked.Task.Wait(5000));
                Assert.Equal("您的账号已在其他地方登录", kicked.Task.Result);
                // The new session got a fresh token and the old session is gone, so the server
                // refuses the old token.
                Assert.False(Wait<bool>(t => NewHQManager.LoginHistoryServer((ok, o, msg) => t.SetResult(ok), "admin", staleToken)));
            }
            // A kick must not also be reported through the disconnected callback.
            Assert.False(disconnected.Task.Wait(500));
        }

        [Fact]
        public void StoppingTheServerCallsDisconnectedOnce()
        {
            int count = 0;
            TaskCompletionSource<string> disconnected = new TaskCompletionSource<string>();
            Assert.True(Wait<bool>(t => NewHQManager.LoginAuthServer((ok, o, msg) => t.SetResult(ok), msg => { count++; disconnected.SetResult(msg); }, msg => { }, "guest", "guest")));
            // 重新登录先关闭自己之前的连接，这不是断开连接
            Assert.True(Wait<bool>(t => NewHQManager.LoginAuthServer((ok, o, msg) => t.SetResult(ok), msg => { count++; disconnected.TrySetResult(msg); }, msg => { }, "guest", "guest")));
            Assert.False(disconnected.Task.Wait(300));

            // Stop closes every session; only the current connection should report it, and exactly
            // once.
            server.Stop();
            Assert.True(disconnected.Task.Wait(5000));
            Assert.Equal(1, count);
        }

        [Fact]
        public void CodesArrive()
        {
            // The server answers with the non-blank lines of codes.txt, which are two here, hence
            // 共2个.
            Assert.Equal("初始化股票和合约代码完成，共2个", Wait<string>(t => NewHQManager.InitCodeInfo((ok, o, msg) => t.SetResult(msg))));
            Assert.Equal(new[] { "600000,浦发银行", "IF2612,沪深300股指期货2612" }, NewHQManager.codeInfo);
        }

        [Fact]
        public void RegisteredUserCanLogInAndTakenNameIsRefused()
        {
            Assert.True(Wait<bool>(t => NewHQManager.Register("zhang", "PassWord", (ok, o, msg) => t.SetResult(ok))));
            // The user registered as PassWord but logs in as password. The server compares
            // passwords exactly, so this passes only if the client sends the same text for both
            // spellings.
            Assert.True(LoginAuth("zhang", "password").Item1);
            Assert.False(Wait<bool>(t => NewHQManager.Register("zhang", "other", (ok, o, msg) => t.SetResult(ok))));
        }
    }
}
