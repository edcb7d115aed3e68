/*
 * Static facade for the client and plugins: it reads the username and token kept by NewHQManager
 * and forwards a notification to every loaded plugin on the caller's thread, whether or not the
 * user may use that plugin.
 */
using NewHQData;
using plm;

namespace plc
{
    /// <summary>
    /// 提供给客户端和插件的接口
    /// </summary>
    public static class API
    {
        public static string GetUsername()
        {
            return NewHQManager.GetUsername();
        }

        public static string GetToken()
        {
            return NewHQManager.token;
        }

        /// <summary>
        /// 通知所有已加载的插件
        /// </summary>
        public static void NotifyAllLoadedPlugin(int type, string username, bool isGuest)
        {
            foreach (PluginInfo info in PluginManager.pluginInfoDict.Values)
            {
                info.plugin.Notify(type, username, isGuest);
            }
        }
    }
}
