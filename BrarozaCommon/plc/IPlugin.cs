namespace plc
{
    /// <summary>
    /// 插件接口：插件作者实现它，把 DLL 放在程序目录下的 Plugins/ 中，由 plm.PluginManager 加载
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// 客户端的通知，type 为 1 时表示用户重新登录
        /// </summary>
        void Notify(int type, string username, bool isGuest);

        /// <summary>
        /// 打开插件，主窗口的插件菜单调用
        /// </summary>
        void Show();
    }
}
