// 桩程序（stand-in）：代替厂商的自动更新程序 AutoUpdater.exe。SingleLogin 下载完更新包后启动它：
// 等 SingleLogin 退出，把 Data/ 中的文件（AutoUpdater.exe 和 .pdb 除外，由 Login 自己移动）复制到程序目录，
// 删除 Data/ 中已复制的文件，然后重新启动 SingleLogin.exe。
using System;
using System.Diagnostics;
using System.IO;

namespace AutoUpdater
{
    public static class Program
    {
        public static void Main()
        {
            string dir = AppContext.BaseDirectory;
            foreach (Process p in Process.GetProcessesByName("SingleLogin"))
            {
                p.WaitForExit();
            }

            string data = Path.Combine(dir, "Data");
            foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(data, file);
                if (relative == "AutoUpdater.exe" || relative == "AutoUpdater.pdb")
                {
                    continue;
                }
                string dest = Path.Combine(dir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest, true);
                File.Delete(file);
            }
            Process.Start(Path.Combine(dir, "SingleLogin.exe"));
        }
    }
}
