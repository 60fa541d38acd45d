/*
 * Builds one zip per batch id, named from the system serial number and placed either beside the
 * running app or in the IDR root above it. AddFileAsync puts files below 500 MB straight into a
 * shared open archive while holding a per-path semaphore. Larger files are compressed by a
 * background task into their own temp zip and recorded in a per-path pending list. SaveZIPAsync
 * must come last for a batch: it waits for those tasks, copies each temp entry into the main
 * archive, adds the DeveloperLog folder, then disposes the archives, which writes the zip to disk,
 * and drops the path's lock. The archive list, the lock map and the pending list are static, so
 * every instance shares them per zip path.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;

namespace MimeRa.Systems.Utils
{
    public class Archive : IArchive
    {
        private readonly ILogger<Archive> _logger;
        bool _IsThermalLogRuning;

        public Archive(ILogger<Archive> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Runs when the garbage collector finalizes an instance. It disposes every archive still
        /// held in the static list, which includes archives opened through any instance, not only
        /// this one.
        /// </summary>
        ~Archive()
        {
            // Dispose of resources when the backup operation is completed
            foreach (ZIPEntity zipEntity in zIPEntities)
            {
                if (zipEntity.Archive != null)
                {
                    zipEntity.Archive.Dispose();
                }
            }
        }

        // Map To the properties
        public bool IsThermalLogRuning
        {
            get
            {
                return _IsThermalLogRuning;
            }

            set
            {
                _IsThermalLogRuning = value;
            }
        }
        public static string FilePath { get; set; }

        // Map To Static field
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _zipLocks = new();
        /// <summary>
        /// Open archives keyed by zip path. Every batch shares the list, so adding and saving read
        /// and change it only under a lock on it; SaveZIPAsync removes the archives it disposes.
        /// </summary>
        public static List<ZIPEntity> zIPEntities = new List<ZIPEntity>();

        // Map To The Methods

        public string GetZipArchivePath(string batchId)
        {
            try
            {
                // The name is IDR_<serial>_<batchId>.zip, so every call with the same batch id
                // resolves to the same path; that path is the key for the shared lock, archive and
                // pending-file maps.
                var serialNumber = Util.GetSystemSerialNumber();
                var fileName = $"IDR_{serialNumber}_{batchId}.zip";
                // Detect API folder and store zip in the IDR folder (parent of MimeRa*)
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                // Example: with a base directory of ...\IDR\MimeRa.Host\API, the zip goes into
                // ...\IDR. Any other layout puts it in the base directory itself.
                if (dir.Name == "API" && dir.Parent.Name.StartsWith("MimeRa"))
                {
                    return Path.Combine(dir.Parent.Parent!.FullName, fileName); // IDR root
                }
                return Path.Combine(AppContext.BaseDirectory, fileName);
            }
            catch (Exception e)
            {
                // The exception is logged with the batch id and rethrown, so callers such as
                // AddFileAsync and SaveZIPAsync fail instead of using a wrong path.
                _logger.LogError(e, "Error while getting zip archive path for batchId: {BatchId}", batchId);
                throw;
            }
        }

        /// <summary>
        /// Adds one file to the batch zip and records its in-zip path on toolResult. A missing
        /// source file is reported only through Log. Files of 524,288,000 bytes (500 MB) or more
        /// return as soon as their background compression has started. Smaller files are written
        /// into the shared archive before this method returns.
        /// </summary>
        public async Task AddFileAsync(string batchId, string sourceFile, string folderInZip, TextWriter Log, IToolResult toolResult)
        {
            string filePath = this.GetZipArchivePath(batchId);
            if (filePath.Equals(string.Empty))
                return;
            // A missing source is not an error for the caller: a line goes to Log and the method
            // returns normally.
            if (!await Task.Run(() => File.Exists(sourceFile)))
            {
                await Log.WriteLineAsync("\nThe source file \"" + sourceFile + "\" does not exist.");
                return;
            }

            // Prepare archive paths
            string sFileName = Path.GetFileName(sourceFile);
            // Example: folderInZip "Logs" and source C:\data\a.txt give the entry name "Logs"
            // joined to "a.txt" with the platform separator. An empty folderInZip leaves just
            // "a.txt".
            string sArchiveFilePAth = Path.Combine(folderInZip, sFileName);
            
            // Check file size to determine if we need special handling
            var fileInfo = new FileInfo(sourceFile);
            // The length is read once; it picks the branch below and is the denominator of the
            // compression ratio.
            long fileSizeBytes = fileInfo.Length;
            
            // Get or create lock for this ZIP file to prevent concurrent corruption
            var semaphore = _zipLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
            
            // For large files (>=500MB), use separate temp zip compression to avoid blocking
            if (fileSizeBytes >= 500L * 1024 * 1024) // 500MB threshold
            {
                // Example: 1,073,741,824 bytes / 1,073,741,824 = 1.00 GB. The threshold 500 * 1024
                // * 1024 equals 524,288,000 bytes.
                double fileSizeGB = fileSizeBytes / (1024.0 * 1024.0 * 1024.0);
                _logger.LogInformation("Large file {0} ({1:N2} GB) will be compressed to separate temp zip in background", sourceFile, fileSizeGB);
                await Log.WriteLineAsync($"INFO: Large file {Path.GetFileName(sourceFile)} ({fileSizeGB:N2} GB) will be compressed in background - not blocking other operations");
                
                // Create pre-compressed file record
                var preCompressedFile = new PreCompressedFile
                {
                    OriginalPath = sourceFile,
                    ArchivePath = sArchiveFilePAth,
                    OriginalSize = fileSizeBytes,
                    LastWriteTime = fileInfo.LastWriteTime
                };
                
                // Add to pre-compressed files list
                var preCompressedList = _preCompressedFiles.GetOrAdd(filePath, _ => new List<PreCompressedFile>());
                // Concurrent AddFileAsync calls for the same batch share this list, and
                // SaveZIPAsync takes its snapshot under the same lock.
                lock (preCompressedList)
                {
                    preCompressedList.Add(preCompressedFile);
                }
                
                // Start background compression task
                Task backgroundTask = Task.Run(async () =>
                {
                    // Stays null until the temp path is chosen, so the catch block deletes a file
                    // only when one may have been created.
                    string tempZipPath = null;
                    try
                    {
                        _logger.LogInformation("Starting background compression for {0} to temp zip", sourceFile);
                        
                        // Create temporary zip file for this large file
                        tempZipPath = Path.Combine(Path.GetTempPath(), $"MimeRa_TempZip_{Guid.NewGuid()}.zip");
                        
                        // Each large file gets its own uniquely named zip in the system temp
                        // folder, so no other writer touches it and the path's semaphore is not
                        // needed. The entry carries only the bare file name; the folder path kept
                        // in ArchivePath is applied at merge time. Leaving the using blocks
                        // finishes the temp zip, so its length can be read afterwards.
                        using (var tempZipStream = new FileStream(tempZipPath, FileMode.Create, FileAccess.ReadWrite))
                        using (var tempZip = new ZipArchive(tempZipStream, ZipArchiveMode.Create))
                        {
                            _logger.LogInformation("Compressing {0} to temp zip (no lock needed)", sourceFile);
                            // SmallestSize trades CPU time for output size, and this large file is
                            // compressed only here; the merge in SaveZIPAsync re-encodes its data.
                            await Task.Run(() => tempZip.CreateEntryFromFile(sourceFile, sFileName, CompressionLevel.SmallestSize));
                        }
                        
                        // Get compressed size
                        var compressedSize = new FileInfo(tempZipPath).Length;
                        // Example: 1,000,000,000 bytes compressed to 400,000,000 gives (1 - 0.4) *
                        // 100 = 60% reduction. The value turns negative if the temp zip is larger
                        // than the source. The size includes the zip headers.
                        var compressionRatio = (1.0 - (double)compressedSize / fileSizeBytes) * 100;
                        
                        _logger.LogInformation("Background compression completed for {0}: {1:N0} -> {2:N0} bytes ({3:N1}% reduction)", sourceFile, fileSizeBytes, compressedSize, compressionRatio);
                        
                        // Update pre-compressed file record
                        preCompressedFile.TempZipPath = tempZipPath;
                        preCompressedFile.CompressedSize = compressedSize;
                        // SaveZIPAsync merges a record only if TempZipPath is set and HasError is
                        // false, so the path must be stored before the record counts as done.
                        preCompressedFile.IsCompleted = true;
                        
                        // Continue with the original toolResult handling
                        if (!string.IsNullOrEmpty(folderInZip) && toolResult != null &&
                            !sArchiveFilePAth.EndsWith("zip", StringComparison.OrdinalIgnoreCase) &&
                            !sArchiveFilePAth.EndsWith("dmp", StringComparison.OrdinalIgnoreCase))
                        {
                            // This runs on the background task, so the entry appears on toolResult
                            // after AddFileAsync has already returned; SaveZIPAsync waits for the
                            // task before finishing.
                            toolResult.LogFilePaths ??= new List<string>();
                            toolResult.LogFilePaths.Add(sArchiveFilePAth);
                        }
                        
                        await Log.WriteLineAsync($"SUCCESS: Large file {Path.GetFileName(sourceFile)} ({fileSizeGB:N2} GB) compressed in background ({compressionRatio:N1}% reduction)");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error compressing large file {0} in background", sourceFile);
                        await Log.WriteLineAsync($"ERROR: Failed to compress large file {Path.GetFileName(sourceFile)}: {ex.Message}");
                        // The failure is recorded on the record and the task ends normally, so
                        // Task.WhenAll in SaveZIPAsync does not throw for it and the merge skips
                        // this file.
                        preCompressedFile.IsCompleted = true;
                        preCompressedFile.HasError = true;
                        
                        // Clean up temp file if it exists
                        if (tempZipPath != null && File.Exists(tempZipPath))
                        {
                            // Errors while deleting the temp zip are ignored so that they do not
                            // replace the original error.
                            try { File.Delete(tempZipPath); } catch { }
                        }
                    }
                });
                
                // SaveZIPAsync collects only non-null BackgroundTask values, so this assignment is
                // what makes it wait for this file.
                preCompressedFile.BackgroundTask = backgroundTask;
                _logger.LogInformation("Background compression task started for {0}, continuing with other files immediately", sourceFile);
            }
            else
            {
                // Small files: use normal locking for reliability
                _logger.LogInformation("Adding file {0} ({1:N0} bytes) to zip with compression", sourceFile, fileSizeBytes);
                
                // Acquire lock for this ZIP file operation
                await semaphore.WaitAsync();
                _logger.LogInformation("Lock acquired for zip file, adding {0}", sourceFile );
                
                try
                {
                    // Returns the path's already open archive when one is registered. Otherwise it
                    // creates or reopens the zip; any failure there lands in the catch below.
                    var zip = await this.GetZipArchiveAsync(filePath);
                    // The archive is not safe for concurrent writes, so entries are added only
                    // while the path's semaphore is held. The blocking compression runs on a
                    // thread-pool thread.
                    await Task.Run(() => zip.CreateEntryFromFile(sourceFile, sArchiveFilePAth, CompressionLevel.SmallestSize));
                
                    // Append file information to the text file
                    if (!string.IsNullOrEmpty(folderInZip) && toolResult != null &&
                        !sArchiveFilePAth.EndsWith("zip", StringComparison.OrdinalIgnoreCase) &&
                        !sArchiveFilePAth.EndsWith("dmp", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "Logs\a.txt" is recorded, while "Logs\crash.DMP" and
                        // "Logs\inner.zip" are not; the suffix test ignores case and does not need
                        // a dot.
                        toolResult.LogFilePaths ??= new List<string>();
                        toolResult.LogFilePaths.Add(sArchiveFilePAth);
                    }
                    _logger.LogInformation("File {0} added successfully to zip folder {1}", sourceFile, sArchiveFilePAth);
                }
                catch (Exception ex)
                {
                    // Log or handle the exception appropriately
                    _logger.LogError(ex, "Error while trying to add file {0} to zip folder {1}", sourceFile, sArchiveFilePAth);
                    // The error is written to Log and not rethrown, so the caller sees a normal
                    // completion even though the file is not in the zip.
                    await Log.WriteLineAsync(("Error : Try to Add " + sArchiveFilePAth + ": " + ex.Message));
                }
                finally
                {
                    // Releasing in finally keeps a failed add from blocking later adds and the
                    // SaveZIPAsync steps that wait on this semaphore.
                    semaphore.Release();
                    _logger.LogInformation("Lock released for zip file" );
                }
            }
        }

        public void AddFile(string batchId, string sourceFile, string folderInZip, TextWriter Log, IToolResult toolResult)
        {
            // Blocks the calling thread until AddFileAsync returns; for a large file that is when
            // its background task has started, not finished.
            this.AddFileAsync(batchId, sourceFile, folderInZip, Log, toolResult).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Every shown caller holds the path's semaphore while calling this, which keeps the
        /// check-then-open steps from racing on the same path.
        /// </summary>
        private async Task<ZipArchive> GetZipArchiveAsync(string filePath)
        {
            try
            {
                if (await Task.Run(() => !File.Exists(filePath)))
                {
                    // If the file doesn't exist, create a new one
                    _logger.LogInformation("Zip file does not exist at {FilePath}, creating a new one", filePath);
                    // CreateNew throws if the file appears in the meantime. FileShare.None locks
                    // the file while the archive is open, which is why later calls must reuse the
                    // registered archive rather than open it again. Create mode writes entries in
                    // order and does not allow reading them back.
                    ZipArchive newZipArchive = new ZipArchive(
                        new FileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, true), // Buffered FileStream
                        ZipArchiveMode.Create,
                        leaveOpen: false // Default is false
                    );
                    lock (zIPEntities) zIPEntities.Add(new ZIPEntity
                    {
                        Path = filePath,
                        Archive = newZipArchive
                    });
                    return newZipArchive;
                }
                else
                {
                    _logger.LogInformation("Zip file already exists at {FilePath}", filePath);
                   
                    // Check if there's already an open ZipArchive for the file path
                    ZIPEntity existingZipEntity;
                    // Once a new zip has been created the file exists, so the next call comes down
                    // this branch and gets the same registered archive.
                    lock (zIPEntities) existingZipEntity = zIPEntities.Where(a => a.Path == filePath).FirstOrDefault();
                    if (existingZipEntity != null && existingZipEntity.Archive != null)
                    {
                        // If there is, return it
                        return existingZipEntity.Archive;
                    }
                    // This is reached when the zip is on disk but no archive is registered, for
                    // example after SaveZIPAsync has disposed and removed it. Update mode keeps
                    // the existing entries, and new ones are added beside them.
                    _logger.LogInformation("Creating new ZipArchive for file {FilePath}", filePath);
                    // If not, open the zip archive and add it to the collection
                    ZipArchive existingZipArchive = new ZipArchive(
                        new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, true), // Buffered FileStream
                        ZipArchiveMode.Update,
                        leaveOpen: false
                    );
                    lock (zIPEntities) zIPEntities.Add(new ZIPEntity
                    {
                        Path = filePath,
                        Archive = existingZipArchive
                    });
                    return existingZipArchive;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Try to get Zip Archive object");
                // Callers decide how to react: AddFileAsync logs the failure and goes on, while
                // SaveZIPAsync and AddDeveloperLogToZipAsync pass it up.
                throw;
            }
        }

        // Dictionary to track pre-compressed large files
        private static readonly ConcurrentDictionary<string, List<PreCompressedFile>> _preCompressedFiles = new();

        /// <summary>
        /// Ends a batch: it merges the pending large files, adds DeveloperLog, and disposes the
        /// path's archives so the zip is written to disk. It returns (true, path) on success and
        /// rethrows any failure after logging it.
        /// </summary>
        public async Task<(bool, string)> SaveZIPAsync(string batchId)
        {
            try
            {
                string filePath = this.GetZipArchivePath(batchId);
                
                _logger.LogInformation("Starting SaveZIP for batch {0}", batchId);
                
                // Check for pre-compressed large files that need to be merged
                if (_preCompressedFiles.TryGetValue(filePath, out var preCompressedList))
                {
                    _logger.LogInformation("Found {0} pre-compressed files in temp zips to merge", preCompressedList.Count);
                
                    // Wait for all background compression tasks to complete
                    List<Task> backgroundTasks;
                    // Snapshots the tasks under the list's lock because AddFileAsync may still be
                    // adding records at this point.
                    lock (preCompressedList)
                    {
                        backgroundTasks = preCompressedList
                            .Select(f => f.BackgroundTask)
                            .Where(t => t != null)
                            .ToList();
                    }
                
                    if (backgroundTasks.Count > 0)
                    {
                        _logger.LogInformation("Waiting for {0} background compression tasks to complete", backgroundTasks.Count);
                        // Each background task catches its own exceptions, so this wait finishes
                        // once all compressions have ended, whether they succeeded or failed.
                        await Task.WhenAll(backgroundTasks);
                        _logger.LogInformation("All {0} background compression tasks completed", backgroundTasks.Count);
                    }
                
                    // Get lock for main zip file to add pre-compressed entries
                    if (_zipLocks.TryGetValue(filePath, out var semaphore1))
                    {
                        // The merge writes into the shared archive and so holds the path's
                        // semaphore. It runs only if a lock entry exists for the path, yet the
                        // pending list is removed for the path afterwards in either case.
                        await semaphore1.WaitAsync();
                        try
                        {
                            var mainZip = await GetZipArchiveAsync(filePath);
                        
                            foreach (var preCompressedFile in preCompressedList)
                            {
                                // The continue comes before the try, so the finally below does not
                                // run for skipped records; the background task has already deleted
                                // the temp zip of a failed file.
                                if (preCompressedFile.HasError || string.IsNullOrEmpty(preCompressedFile.TempZipPath))
                                {
                                    _logger.LogWarning("Skipping file {0} - compression failed or temp zip missing", preCompressedFile.OriginalPath);
                                    continue;
                                }
                            
                                try
                                {
                                    _logger.LogInformation("Merging pre-compressed file {0} from temp zip (compressed size: {1:N0} bytes)", 
                                        preCompressedFile.OriginalPath, preCompressedFile.CompressedSize);
                                
                                    // Merge entries from temp zip directly without loading into memory
                                    using (var tempZipStream = new FileStream(preCompressedFile.TempZipPath, FileMode.Open, FileAccess.Read))
                                    using (var tempZip = new ZipArchive(tempZipStream, ZipArchiveMode.Read))
                                    {
                                        // Each temp zip was built with exactly one entry, so the
                                        // first entry is the file.
                                        var tempEntry = tempZip.Entries.FirstOrDefault();
                                        if (tempEntry != null)
                                        {
                                            // Create entry in main zip and copy the data across
                                            var mainNewEntry = mainZip.CreateEntry(preCompressedFile.ArchivePath);
                                            // Keeps the source file's write time on the entry, not
                                            // the time of the merge.
                                            mainNewEntry.LastWriteTime = preCompressedFile.LastWriteTime;
                                        
                                            using (var tempEntryStream = tempEntry.Open())
                                            using (var mainEntryStream = mainNewEntry.Open())
                                            {
                                                await tempEntryStream.CopyToAsync(mainEntryStream);
                                            }
                                        
                                            _logger.LogInformation("Pre-compressed file {0} merged successfully", preCompressedFile.OriginalPath);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed merge is only logged; the loop goes on, and the
                                    // finally still deletes the temp zip.
                                    _logger.LogError(ex, "Error merging pre-compressed file {0}", preCompressedFile.OriginalPath);
                                }
                                finally
                                {
                                    // Cleanup temp zip file
                                    try
                                    {
                                        if (File.Exists(preCompressedFile.TempZipPath))
                                        {
                                            File.Delete(preCompressedFile.TempZipPath);
                                            _logger.LogInformation("Cleaned up temp zip {0}", preCompressedFile.TempZipPath);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogWarning(ex, "Failed to clean up temp zip {0}", preCompressedFile.TempZipPath);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            semaphore1.Release();
                        }
                    }
                
                    // Clear the pre-compressed files list
                    _preCompressedFiles.TryRemove(filePath, out _);
                }
            
                // Add DeveloperLog folder to zip archive
                await AddDeveloperLogToZipAsync(filePath);
            
                // Get lock for final disposal operations
                if (_zipLocks.TryGetValue(filePath, out var semaphore))
                {
                    // Disposing an archive writes the zip's final structure to disk, so the file
                    // is complete only after this step.
                    await semaphore.WaitAsync();
                    try
                    {
                        // Dispose all zip archives for this file path
                        foreach (var zipEntity in TakeZipEntities(filePath))
                        {
                            // TakeZipEntities has already removed these archives from the shared
                            // list, so a later AddFileAsync for the batch reopens the saved zip in
                            // Update mode.
                            zipEntity.Archive?.Dispose();
                        }
                    }
                    finally
                    {
                        // The semaphore is released, then removed from the map, then disposed; the
                        // next AddFileAsync for the path gets a fresh one through GetOrAdd.
                        semaphore.Release();
                        // Remove semaphore after disposal is complete
                        _zipLocks.TryRemove(filePath, out _);
                        semaphore.Dispose();
                    }
                }
                else
                {
                    // Fallback if no semaphore exists
                    foreach (var zipEntity in TakeZipEntities(filePath))
                    {
                        // With no lock registered for the path, the archives are disposed without
                        // waiting.
                        zipEntity.Archive?.Dispose();
                    }
                }
            
                _logger.LogInformation("SaveZIP completed successfully for batch {0}", batchId);
                // The boolean is true on every path that returns; failures reach the caller as
                // exceptions.
                return (true, filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Got error while saving ZIP file. Under Archive.SaveZIPAsync method");
                // SaveZIP rethrows this through GetResult, so synchronous callers see the
                // exception too.
                throw;
            }
        }

        /// <summary>
        /// Uses the same folder rule as GetZipArchivePath, so DeveloperLog is read from the folder
        /// that holds the zip. Parent is checked for null here.
        /// </summary>
        private string GetDeveloperLogPath()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            
            // Check if current directory is the API folder
            if (dir.Name == "API")
            {
                // Navigate to root IDR folder (two levels up from MimeRa.API.dll location)
                if (dir.Parent?.Name.StartsWith("MimeRa") == true)
                {
                    // Example: a base directory of ...\IDR\MimeRa.Host\API gives
                    // ...\IDR\DeveloperLog.
                    return Path.Combine(dir.Parent.Parent!.FullName, "DeveloperLog");
                }
            }
            
            // Default: assume we're already in the correct directory
            return Path.Combine(AppContext.BaseDirectory, "DeveloperLog");
        }

        /// <summary>
        /// Adds every file under DeveloperLog, subfolders included, to the batch zip. It never
        /// throws, so SaveZIPAsync always goes on to dispose the archive.
        /// </summary>
        private async Task AddDeveloperLogToZipAsync(string filePath)
        {
            try
            {
                string developerLogPath = GetDeveloperLogPath();
                
                if (!Directory.Exists(developerLogPath))
                {
                    _logger.LogInformation("DeveloperLog folder not found at {0}, skipping", developerLogPath);
                    return;
                }

                // The search is recursive, and listing the files runs on a thread-pool thread.
                var logFiles = await Task.Run(() => Directory.GetFiles(developerLogPath, "*", SearchOption.AllDirectories));
                if (logFiles.Length == 0)
                {
                    _logger.LogInformation("DeveloperLog folder is empty, skipping");
                    return;
                }

                // Get the semaphore for this ZIP file
                var semaphore = _zipLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
                // GetOrAdd covers batches that never called AddFileAsync; for such a batch this
                // call creates the zip.
                await semaphore.WaitAsync();
                try
                {
                    var zip = await GetZipArchiveAsync(filePath);
                    
                    foreach (var logFile in logFiles)
                    {
                    try
                    {
                        // Create archive path preserving folder structure: DeveloperLog/filename
                        var relativePath = Path.GetRelativePath(Path.GetDirectoryName(developerLogPath)!, logFile);
                        // Example: with developerLogPath C:\IDR\DeveloperLog, the file
                        // C:\IDR\DeveloperLog\sub\a.log becomes "DeveloperLog\sub\a.log" and then
                        // the entry "DeveloperLog/sub/a.log".
                        var entryPath = relativePath.Replace(Path.DirectorySeparatorChar, '/');
                        
                        await Task.Run(() => zip.CreateEntryFromFile(logFile, entryPath, CompressionLevel.SmallestSize));
                        _logger.LogInformation("Added DeveloperLog file {0} to zip as {1}", logFile, entryPath);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be added, for example one held open by another
                        // process, is skipped and the rest are still added.
                        _logger.LogError(ex, "Error adding DeveloperLog file {0} to zip", logFile);
                    }
                    }
                }
                finally
                {
                    // The semaphore is released here because SaveZIPAsync waits on it again right
                    // after this method returns.
                    semaphore.Release();
                }
            }
            catch (Exception ex)
            {
                // All other failures, including the folder listing, are logged and swallowed.
                _logger.LogError(ex, "Error adding DeveloperLog folder to zip");
            }
        }

        /// <summary>
        /// Removes the path's archives from the shared list and returns them, so that a later
        /// AddFile for the batch opens the saved zip again instead of a disposed archive.
        /// </summary>
        private static List<ZIPEntity> TakeZipEntities(string filePath)
        {
            // Holding the lock makes the take and the removal one step, so no other caller can add
            // or read an entry for the path in between.
            lock (zIPEntities)
            {
                List<ZIPEntity> taken = zIPEntities.Where(z => z.Path == filePath).ToList();
                zIPEntities.RemoveAll(z => z.Path == filePath);
                return taken;
            }
        }

        public (bool, string) SaveZIP(string batchId)
        {
            // Blocks the calling thread until every background compression, the merge and the
            // disposal have finished.
            return this.SaveZIPAsync(batchId).GetAwaiter().GetResult();
        }
    }
}
