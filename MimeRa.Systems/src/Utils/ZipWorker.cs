/*
 * Runs as a hosted background service that takes ZipTask items from IZipTaskQueue one at a time.
 * It adds each file to an open zip session for its BatchId, under an output folder beside the
 * application. Sessions stay open in _sessions between tasks. A monitor loop started alongside
 * closes any session left idle for over five minutes, and on shutdown every remaining session is
 * closed. Each session's SyncRoot lock keeps the monitor or CloseSession from disposing a session
 * while a file is being written to it.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace MimeRa.Systems.Utils
{
    public class ZipWorker : BackgroundService
    {
        private readonly IZipTaskQueue _queue;
        private readonly ILogger<ZipWorker> _logger;
        private readonly string _root;
        private readonly ConcurrentDictionary<string, object> _zipLocks = new();
        private readonly ConcurrentDictionary<string, CollectionZipSession> _sessions = new();

        public ZipWorker(IZipTaskQueue queue, ILogger<ZipWorker> logger)
        {
            _queue = queue;
            _logger = logger;
            _root = Path.Combine(AppContext.BaseDirectory, "output");
            Directory.CreateDirectory(_root);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("ZipWorker started.");
            var monitorTask = MonitorSessionsAsync(stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Tasks are processed one at a time in dequeue order. The cancellation caught
                    // below is the normal way this loop ends.
                    var task = await _queue.DequeueAsync(stoppingToken);
                    await ProcessZipTaskAsync(task);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while processing zip task.");
                }
            }
            // The monitor ends by throwing from Task.Delay when stoppingToken is cancelled, which
            // is ignored here.
            try { await monitorTask; } catch (OperationCanceledException) { }
            // ConcurrentDictionary.Keys returns a snapshot, so CloseSession can remove entries
            // during this loop.
            foreach (var batchId in _sessions.Keys)
            {
                CloseSession(batchId);
            }
            _logger.LogInformation("ZipWorker stopped.");
        }

        private async Task ProcessZipTaskAsync(ZipTask task)
        {
            var session = GetOrCreateSession(task.BatchId);
            try
            {
                // 阻塞等候 session lock
                Monitor.Enter(session.SyncRoot);
                // The entry name is FolderInZip plus the file's name. For example, folder "logs"
                // and path "C:\in\a.txt" give "logs\a.txt" on Windows.
                var fileName = Path.GetFileName(task.FilePath);
                var entryPath = Path.Combine(task.FolderInZip, fileName);
                session.Touch();

                session.Archive.CreateEntryFromFile(
                    task.FilePath,
                    entryPath,
                    CompressionLevel.Optimal);

                _logger.LogInformation("Added {file} to {cat}.zip", task.FilePath, task.BatchId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while adding file {file} to {cat}.zip", task.FilePath, task.BatchId);
            }
            finally
            {
                Monitor.Exit(session.SyncRoot);
            }
        }

        private CollectionZipSession GetOrCreateSession(string batchId)
        {
            // Replaces a missing or closed session with a new one. Only ProcessZipTaskAsync calls
            // this, from the single worker loop.
            if (!_sessions.TryGetValue(batchId, out var session) || session.IsClosed)
            {
                session = new CollectionZipSession(batchId, _root, _logger);
                _sessions[batchId] = session;
                _logger.LogInformation("Opened zip session for {cat}", batchId);
            }
            return session;
        }

        // 可以在 BackgroundService 中檢查閒置 session
        private async Task MonitorSessionsAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var now = DateTime.UtcNow;
                foreach (var kv in _sessions.ToArray())
                {
                    var session = kv.Value;
                    // Example: a session whose LastActivity is 5.5 minutes old is closed on this
                    // pass. Because passes are a minute apart, a session can stay open for up to
                    // about six idle minutes.
                    if (!session.IsClosed && (now - session.LastActivity).TotalMinutes > 5)
                    {
                        _logger.LogInformation("Closing idle session {cat}", session.BatchId);
                        // Taking SyncRoot first waits for any CreateEntryFromFile already in
                        // progress on that session.
                        lock (session.SyncRoot) { session.Dispose(); }
                        _sessions.TryRemove(kv.Key, out _);
                    }
                }
                await Task.Delay(TimeSpan.FromMinutes(1), token);
            }
        }

        /// <summary>
        /// Public so a batch can be closed early. A later task for the same BatchId then opens a
        /// new session through GetOrCreateSession.
        /// </summary>
        public void CloseSession(string batchId)
        {
            if (_sessions.TryRemove(batchId, out var session))
            {
                // 等待 lock 出來後再 Dispose
                lock (session.SyncRoot) { session.Dispose(); }
                _logger.LogInformation("Manually closed {cat}", batchId);
            }
        }
    }
}
