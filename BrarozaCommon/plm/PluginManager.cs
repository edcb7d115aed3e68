/*
 * Loads plugin DLLs from the Plugins folder, then asks the server which of them the user may use.
 * Init does both on one background thread: LoadPlugins fills pluginInfoDict, a RIGHTS request with
 * the token returns the allowed names, each plugin's isCanUse is set by exact name match, and the
 * callbacks report the result from that thread. pluginInfoDict is shared with the main window,
 * which builds its plugin menu from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BrarozaCommon;
using NewHQData;
using plc;

namespace plm
{
    /// <summary>
    /// 加载 Plugins/ 中的插件，并向服务器查询用户可以使用的插件
    /// </summary>
    public static class PluginManager
    {
        public delegate void InitFinishedDelegate(bool isSuccess, string msg);
        public delegate void SetStatusMessageDelegate(string msg, bool isLoading);
        public delegate void PluginNotUseDelegate(Dictionary<String, PluginInfo> notusedPluginDict);

        /// <summary>
        /// 已加载的插件，以插件名为键，主窗口据此生成插件菜单
        /// </summary>
        public static Dictionary<String, PluginInfo> pluginInfoDict = new Dictionary<String, PluginInfo>();

        public static void Init(string token, InitFinishedDelegate initFinished, SetStatusMessageDelegate setStatus, PluginNotUseDelegate pluginNotUse)
        {
            new Thread(() =>
            {
                Util.Log("token=" + token);
                LoadPlugins(setStatus);

                string[] rights;
                try
                {
                    rights = NewHQManager.Request("RIGHTS", token);
                }
                catch (Exception ex)
                {
                    // Plugins stay loaded but keep their earlier isCanUse, which is false for new
                    // ones, and pluginNotUse is not called.
                    initFinished(false, "获取插件权限失败:" + ex.Message);
                    return;
                }

                Dictionary<String, PluginInfo> notusedPluginDict = new Dictionary<String, PluginInfo>();
                foreach (PluginInfo info in pluginInfoDict.Values)
                {
                    // Example: rights [Kline, Alarm] with plugins Kline and Depth marks Depth
                    // unusable and passes it to pluginNotUse.
                    info.isCanUse = rights.Contains(info.name);
                    if (!info.isCanUse)
                    {
                        notusedPluginDict[info.name] = info;
                    }
                }
                if (notusedPluginDict.Count > 0)
                {
                    pluginNotUse(notusedPluginDict);
                }
                initFinished(true, "插件初始化完成，共" + pluginInfoDict.Count + "个插件");
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 每个 DLL 只加载一次，创建其中实现 IPlugin 的类
        /// </summary>
        static void LoadPlugins(SetStatusMessageDelegate setStatus)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
            if (!Directory.Exists(dir))
            {
                return;
            }
            foreach (string dll in Directory.GetFiles(dir, "*.dll"))
            {
                string name = Path.GetFileNameWithoutExtension(dll);
                // Names already loaded are skipped, so calling Init again only refreshes rights.
                if (pluginInfoDict.ContainsKey(name))
                {
                    continue;
                }
                setStatus("加载插件 " + name, true);
                try
                {
                    // The interface itself counts as abstract, so only the first concrete
                    // implementing type is created; a DLL without one is not added.
                    Type type = Assembly.LoadFrom(dll).GetTypes().FirstOrDefault(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
                    if (type != null)
                    {
                        pluginInfoDict[name] = new PluginInfo { name = name, plugin = (IPlugin)Activator.CreateInstance(type) };
                    }
                }
                catch (Exception ex)
                {
                    // A DLL that fails to load or construct is logged and skipped, and the
                    // remaining DLLs still load.
                    Util.Log("加载插件 " + name + " 失败:" + ex.Message);
                }
            }
        }
    }
}
