/*
 * Loads the test assembly twice, as plugin DLLs named Quote and F10, through PluginManager.Init,
 * then checks rights and notification. Because admin's rights list only Quote, the test expects
 * F10 to be handed to the last callback, and Quote to be usable and notified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using plc;
using plm;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 测试用的插件：测试程序集本身被复制到 Plugins/ 中作为插件 DLL
    /// </summary>
    public class TestPlugin : IPlugin
    {
        /// <summary>
        /// Static so the test can read it without a reference to the instance created when the
        /// plugin is loaded.
        /// </summary>
        public static string notified;

        public void Notify(int type, string username, bool isGuest)
        {
            // For type 1, admin and false this gives 1adminFalse, because a bool prints as False.
            notified = type + username + isGuest;
        }

        public void Show()
        {
        }
    }

    public class PluginTests : HQTest
    {
        (bool, string) Init(string token, Dictionary<String, PluginInfo> notused)
        {
            // The progress callback is ignored; the last callback's entries are copied into
            // notused.
            return Wait<(bool, string)>(t => PluginManager.Init(token, (ok, msg) => t.SetResult((ok, msg)), (msg, isLoading) => { }, dict =>
            {
                foreach (var pair in dict)
                {
                    notused.Add(pair.Key, pair.Value);
                }
            }));
        }

        [Fact]
        public void PluginsWithoutRightAreHandedOnAndLoadedOnesAreNotified()
        {
            string plugins = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(TestPlugin).Assembly.Location, Path.Combine(plugins, "Quote.dll"), true);
            File.Copy(typeof(TestPlugin).Assembly.Location, Path.Combine(plugins, "F10.dll"), true);

            Dictionary<String, PluginInfo> notused = new Dictionary<String, PluginInfo>();
            Assert.True(Init("admin", notused).Item1);
            Assert.Equal(new[] { "F10" }, notused.Keys);
            Assert.True(PluginManager.pluginInfoDict["Quote"].isCanUse);

            API.NotifyAllLoadedPlugin(1, "admin", false);
            Assert.Equal("1adminFalse", TestPlugin.notified);

            server.Stop();
            // With the server stopped, Init is expected to report failure.
            Assert.False(Init("admin", notused).Item1);
        }
    }
}
