/*
 * Checks NewHQManager.TryUpdate, which reports through repeated callbacks. The TryUpdate helper
 * collects each result code until the first non-zero one, which ends the wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NewHQData;
using Xunit;

namespace Tests
{
    public class UpdateTests : HQTest
    {
        static List<int> TryUpdate(string localVersion)
        {
            List<int> results = new List<int>();
            Wait<bool>(t => NewHQManager.TryUpdate((result, o, msg) =>
            {
                results.Add(result);
                // Zero codes are progress, one per downloaded file; any other code is final.
                if (result != 0)
                {
                    t.SetResult(true);
                }
            }, localVersion));
            return results;
        }

        [Fact]
        public void NewerVersionIsDownloadedIntoData()
        {
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            if (Directory.Exists(data))
            {
                Directory.Delete(data, true);
            }
            // With no update/Setting/version.txt the server answers with no version, which gives
            // 2.
            Assert.Equal(new[] { 2 }, TryUpdate("1.0.0.0"));

            Directory.CreateDirectory(Path.Combine(dataDir, "update", "Setting"));
            File.WriteAllText(Path.Combine(dataDir, "update", "Setting", "version.txt"), "1.0.10.0\n");
            File.WriteAllBytes(Path.Combine(dataDir, "update", "SingleLogin.dll"), new byte[] { 1, 2, 3 });

            Assert.Equal(new[] { 0, 0, 1 }, TryUpdate("1.0.9.0"));
            Assert.Equal("1.0.10.0\n", File.ReadAllText(Path.Combine(data, "Setting", "version.txt")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(data, "SingleLogin.dll")));

            Assert.Equal(new[] { 2 }, TryUpdate("1.0.10.0"));

            server.Stop();
            // A stopped server gives -1.
            Assert.Equal(new[] { -1 }, TryUpdate("1.0.9.0"));
        }
    }
}
