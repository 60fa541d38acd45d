/*
 * Passes file-to-archive requests through an unbounded channel so callers can hand off
 * IArchive.AddFileAsync work and later wait for all of it. The constructor starts one background
 * reader, EnqueueAsync writes items, and the reader runs each item through AddFileAsync with at
 * most three running at once. WaitForCompletionAsync or Dispose ends intake by setting
 * _isCompleted under _completionLock and completing the writer. WaitForCompletionAsync then awaits
 * the reader, while Dispose also cancels it and waits up to 60 seconds. An enqueue that arrives
 * after intake has ended runs AddFileAsync directly on the caller.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace MimeRa.Systems.Utils
{
    public class ZipQueue : IDisposable
    {
        /// <summary>
        /// Unbounded, so WriteAsync does not wait for space. SingleReader matches the one
        /// ProcessQueueAsync loop that reads it.
        /// </summary>
        private readonly Channel<ZipQueueItem> _channel;
        private readonly Task _processingTask;
        private readonly CancellationTokenSource _cts;
        private readonly ILogger<ZipQueue> _logger;
        private readonly IArchive _archive;
        /// <summary>
        /// Set once, by whichever of WaitForCompletionAsync or Dispose runs first. It guards
        /// Writer.Complete, which throws if called a second time.
        /// </summary>
        private bool _isCompleted;
        private readonly object _completionLock = new object();

        public ZipQueue(IArchive archive, ILogger<ZipQueue> logger)
        {
            _archive = archive;
            _logger = logger;
            _cts = new CancellationTokenSource();

            // Create channel with unlimited capacity
            _channel = Channel.CreateUnbounded<ZipQueueItem>(new UnboundedChannelOptions
            {
                SingleReader = true // Only one reader to maintain order
            });

            // Start the background processing task
            _processingTask = Task.Run(ProcessQueueAsync);
        }

        /// <summary>
        /// Returns once the item is written to the channel, not when the file has been added.
        /// Failures of queued items are logged by the reader and do not reach this caller.
        /// </summary>
        public async Task EnqueueAsync(string batchId, string sourceFile, string folderInZip, TextWriter log, IToolResult toolResult)
        {
            // Check if queue is already completed
            bool isCompleted;
            lock (_completionLock)
            {
                isCompleted = _isCompleted;
            }

            if (isCompleted)
            {
                _logger.LogWarning("Cannot enqueue {SourceFile} - queue is already completed. Processing directly.", sourceFile);
                await _archive.AddFileAsync(batchId, sourceFile, folderInZip, log, toolResult);
                return;
            }

            var item = new ZipQueueItem
            {
                BatchId = batchId,
                SourceFile = sourceFile,
                FolderInZip = folderInZip,
                Log = log,
                ToolResult = toolResult,
                CompletionSource = new TaskCompletionSource<bool>()
            };

            // The flag can be set between the check above and this write. The closed channel then
            // throws ChannelClosedException, and the item falls back to direct processing.
            try
            {
                await _channel.Writer.WriteAsync(item, _cts.Token);
                _logger.LogInformation("Queued zip operation for {SourceFile}", sourceFile);
            }
            catch (ChannelClosedException)
            {
                // Channel is closed, process directly
                _logger.LogWarning("Channel closed while trying to enqueue {SourceFile}. Processing directly.", sourceFile);
                await _archive.AddFileAsync(batchId, sourceFile, folderInZip, log, toolResult);
            }
            catch (OperationCanceledException)
            {
                // Queue was cancelled, process directly
                _logger.LogWarning("Queue cancelled while trying to enqueue {SourceFile}. Processing directly.", sourceFile);
                await _archive.AddFileAsync(batchId, sourceFile, folderInZip, log, toolResult);
            }
        }

        public async Task WaitForCompletionAsync()
        {
            // Mark as completed to prevent new enqueues
            lock (_completionLock)
            {
                // A second call, or a call after Dispose, returns here at once without awaiting
                // the reader.
                if (_isCompleted)
                {
                    _logger.LogInformation("Queue already completed, nothing to wait for");
                    return;
                }
                _isCompleted = true;
            }

            // Signal completion of writing
            _channel.Writer.Complete();
            _logger.LogInformation("Channel marked as complete, waiting for processing to finish...");

            // Wait for all queued items to be processed
            try
            {
                // Finishes once the reader has drained every queued item and its remaining item
                // tasks are done. It faults only from an error outside the per-item handlers.
                await _processingTask;
                _logger.LogInformation("All queued zip operations completed successfully");
            }
            catch (Exception ex)
            {
                // Log and rethrow
                _logger.LogError(ex, "Error while waiting for queue completion");
                throw;
            }
        }

        private async Task ProcessQueueAsync()
        {
            _logger.LogInformation("ZipQueue processing started");

            try
            {
                // Create tasks collection to track all processing
                var processingTasks = new List<Task>();

                // Read from channel until it's completed and empty
                await foreach (var item in _channel.Reader.ReadAllAsync(_cts.Token))
                {
                    // Process each item in the background
                    var processingTask = Task.Run(async () =>
                    {
                        // Each item's exception is caught here, so one failed file neither stops
                        // the loop nor faults Task.WhenAll below.
                        try
                        {
                            _logger.LogInformation("Processing zip operation for {SourceFile}", item.SourceFile);
                            await _archive.AddFileAsync(
                                item.BatchId,
                                item.SourceFile,
                                item.FolderInZip,
                                item.Log,
                                item.ToolResult
                            );
                            item.CompletionSource?.SetResult(true);
                            _logger.LogInformation("Completed zip operation for {SourceFile}", item.SourceFile);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error processing zip operation for {SourceFile}", item.SourceFile);
                            item.CompletionSource?.SetException(ex);
                        }
                    });

                    // Items leave the channel in write order, but up to three AddFileAsync calls
                    // overlap, so they can finish in any order.
                    processingTasks.Add(processingTask);

                    // Limit concurrent processing to prevent overwhelming the system
                    if (processingTasks.Count >= 3)
                    {
                        // Example: with three tasks running, the loop blocks until one finishes,
                        // drops every completed task, and only then reads the next item. So no
                        // more than three run at once.
                        await Task.WhenAny(processingTasks);
                        processingTasks.RemoveAll(t => t.IsCompleted);
                    }
                }

                // Wait for all remaining tasks to complete
                if (processingTasks.Count > 0)
                {
                    _logger.LogInformation("Waiting for {Count} remaining zip operations to complete", processingTasks.Count);
                    await Task.WhenAll(processingTasks);
                }

                _logger.LogInformation("ZipQueue processing completed successfully");
            }
            catch (OperationCanceledException)
            {
                // Reached when Dispose cancels _cts. ReadAllAsync stops even if items remain in
                // the channel, and neither those items nor the still-running item tasks are
                // awaited here.
                _logger.LogInformation("Zip queue processing cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error in ZipQueue processing");
                throw; // Re-throw to ensure the task faults properly
            }
        }

        public void Dispose()
        {
            // If WaitForCompletionAsync already ran, Dispose returns here, before cancelling or
            // disposing _cts.
            lock (_completionLock)
            {
                if (_isCompleted)
                    return; // Already disposed
                _isCompleted = true;
            }

            _logger.LogInformation("Disposing ZipQueue...");

            // Mark channel as complete to stop reading
            _channel.Writer.Complete();

            // Cancel any ongoing operations
            _cts.Cancel();

            // Cancelling right after Complete means unread items are dropped rather than drained.
            // Wait blocks the calling thread for up to 60 seconds and throws AggregateException
            // only if the reader faulted.
            try
            {
                // Wait for processing to finish with timeout
                if (!_processingTask.Wait(TimeSpan.FromSeconds(60)))
                {
                    _logger.LogWarning("ZipQueue processing did not complete within 60 seconds");
                }
            }
            catch (AggregateException ex)
            {
                _logger.LogError(ex, "Error during ZipQueue disposal");
            }
            finally
            {
                _cts.Dispose();
                _logger.LogInformation("ZipQueue disposed");
            }
        }

        /// <summary>
        /// Carries one request from EnqueueAsync to the reader. CompletionSource is set to success
        /// or to the error when the item finishes.
        /// </summary>
        private class ZipQueueItem
        {
            public string BatchId { get; set; }
            public string SourceFile { get; set; }
            public string FolderInZip { get; set; }
            public TextWriter Log { get; set; }
            public IToolResult ToolResult { get; set; }
            public TaskCompletionSource<bool> CompletionSource { get; set; }
        }
    }
} 
