/*
 * Queue of ZipTask items: files are queued, and a consumer awaits DequeueAsync with a cancellation
 * token.
 */
using MimeRa.Systems.Utils;

namespace MimeRa.Systems.Abstraction
{
    public interface IZipTaskQueue
    {
        void QueueFile(ZipTask task);

        Task<ZipTask> DequeueAsync(CancellationToken token);

        int GetPendingCount();

        IEnumerable<ZipTask> GetPendingTasks();
    }
}
