/*
 * Appends a line to log.txt in the application base directory: a millisecond timestamp, the
 * calling method as Type.Name in brackets, then the message. A lock serializes writers within this
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BrarozaCommon
{
    /// <summary>
    /// 公共工具：日志
    /// </summary>
    public static class Util
    {
        static readonly object logLock = new object();

        /// <summary>
        /// 在程序目录下的 log.txt 中追加一行：时间、调用的方法、消息
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Log(string msg)
        {
            // Frame 1 is the method that called Log, and NoInlining keeps Log a frame of its own
            // so that this index holds.
            MethodBase method = new StackFrame(1).GetMethod();
            string caller = method == null ? "" : method.DeclaringType + "." + method.Name;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + caller + "] " + msg + Environment.NewLine;
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"), line);
            }
        }
    }
}
