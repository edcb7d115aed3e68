/*
 * Checks SynQueue from BrarozaCommon: Dequeue on an empty queue blocks until another thread
 * enqueues. After an Enqueue whose second argument is true, the test expects a count of one, with
 * that item dequeued next.
 */
using System.Threading;
using System.Threading.Tasks;
using BrarozaCommon;
using Xunit;

namespace Tests
{
    public class CommonTests
    {
        [Fact]
        public void DequeueWaitsForLaterEnqueue()
        {
            SynQueue<string> queue = new SynQueue<string>();
            Task<string> dequeued = Task.Run(() => queue.Dequeue());
            Thread.Sleep(200);
            Assert.False(dequeued.IsCompleted);
            queue.Enqueue("登录认证服务器", false);
            Assert.True(dequeued.Wait(5000));
            Assert.Equal("登录认证服务器", dequeued.Result);
            Assert.Equal(0, queue.Count());

            queue.Enqueue("获取更新信息", false);
            queue.Enqueue("初始化插件", true);
            Assert.Equal(1, queue.Count());
            Assert.Equal("初始化插件", queue.Dequeue());
        }
    }
}
