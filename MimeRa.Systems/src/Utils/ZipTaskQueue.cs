/*
 * Hands ZipTask items from producers to a consumer through an unbounded channel and keeps a
 * ConcurrentQueue copy so the backlog can be counted or listed. QueueFile adds to both under a
 * lock. DequeueAsync reads from the channel and then removes one entry from the pending copy.
 */
using MimeRa.Systems.Abstraction;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace MimeRa.Systems.Utils
{
    public class ZipTaskQueue : IZipTaskQueue
    {
        private readonly Channel<ZipTask> _queue;
        private readonly ConcurrentQueue<ZipTask> _pending = new();
        private readonly object _queueLock = new();

        public ZipTaskQueue()
        {
            _queue = Channel.CreateUnbounded<ZipTask>();
        }

        public void QueueFile(ZipTask task)
        {
            lock (_queueLock)
            {
                _pending.Enqueue(task);      // 記錄所有排隊中的 task
                _queue.Writer.TryWrite(task);// 放入佇列
            }
        }

        public async Task<ZipTask> DequeueAsync(CancellationToken cancellationToken)
        {
            var task = await _queue.Reader.ReadAsync(cancellationToken);
            // Removes the oldest pending entry. Both queues are FIFO and are filled in the same
            // order, so that entry is the task just read.
            _pending.TryDequeue(out _);  // 從 pending 中移除
            return task;
        }

        public int GetPendingCount()
        {
            return _pending.Count;
        }

        public IEnumerable<ZipTask> GetPendingTasks()
        {
            return _pending.ToArray();   // 回傳所有未處理的 task（副本）
        }
    }

} 
