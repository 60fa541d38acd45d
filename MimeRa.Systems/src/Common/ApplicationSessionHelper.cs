/*
 * Keeps an in-memory list of tool results, each tagged with a batch id and a start time. From it,
 * a batch's results can be read back in start order, the most recently started batch can be found,
 * and a batch's entries can be removed.
 */
using MimeRa.Systems.Abstraction;

namespace MimeRa.Systems.Common
{
    public class ApplicationSessionHelper
    {
        private List<(string, IToolResult, DateTime)> toolResults = new List<(string, IToolResult, DateTime)>();

        /// <summary>
        /// Tools of one batch finish at the same time (the unattended run runs two at once), so the
        /// list is changed under a lock.
        /// </summary>
        public void setToolResult(string batchId, IToolResult toolResult, DateTime toolStartTime)
        {
            lock (toolResults)
            {
                toolResults.Add((batchId, toolResult, toolStartTime));
            }
        }


        /// <summary>
        /// Matches are sorted by start time ascending, so the returned time is the earliest start
        /// of the batch. With no entry for the batch, FirstOrDefault yields a default tuple, so the
        /// time is DateTime.MinValue and the list is empty.
        /// </summary>
        public (List<IToolResult>, DateTime) getToolResults(string batchId)
        {
            if (toolResults != null)
            {
                // The query is deferred and runs again for each of the two uses on the next line.
                var results = toolResults?.Where(a => a.Item1 == batchId)?.OrderBy(a => a.Item3);

                return (results?.Select(s => s.Item2).ToList(), results?.AsEnumerable().FirstOrDefault().Item3 ?? DateTime.MinValue);
            }

            return (null, DateTime.MinValue);
        }

        /// <summary>
        /// Returns the single batch id of the entry with the latest start time, for example "B" for
        /// (A, 10:00) and (B, 10:05), or "" when the list is empty.
        /// </summary>
        public string GetBatchIds()
        {
            if (toolResults == null || toolResults.Count == 0)
            {
                return "";
            }

            var results = toolResults.OrderByDescending(a => a.Item3).Select(a => a.Item1);
            return results.First();
        }

        /// <summary>
        /// Removes every entry of the batch; an unknown id removes nothing.
        /// </summary>
        public void RemoveToolResult(string batchId)
        {
            if (toolResults != null)
            {
                lock (toolResults)
                {
                    toolResults?.RemoveAll(a => a.Item1 == batchId);
                }
            }
        }
    }
}
