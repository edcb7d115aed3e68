using plc;

namespace plm
{
    public class PluginInfo
    {
        /// <summary>
        /// 插件 DLL 的文件名（不含扩展名）
        /// </summary>
        public string name;
        public IPlugin plugin;
        /// <summary>
        /// 当前用户是否有权限使用
        /// </summary>
        public bool isCanUse;
    }
}
