using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace BrarozaCommon
{
    /// <summary>
    /// 公共工具：日志和用户密码的加密解密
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
            MethodBase method = new StackFrame(1).GetMethod();
            string caller = method == null ? "" : method.DeclaringType + "." + method.Name;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + caller + "] " + msg + Environment.NewLine;
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"), line);
            }
        }

        /// <summary>
        /// AES 加密，密钥由 key 生成，结果为 Base64（不含 '|'），随机 IV 放在密文前面
        /// </summary>
        public static string Encrypt(string text, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string Decrypt(string text, string key)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = CreateAes(key))
            {
                byte[] plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                return Encoding.UTF8.GetString(plain);
            }
        }

        static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return aes;
        }
    }
}
