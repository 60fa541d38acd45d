using MimeRa.Systems.Abstraction;

namespace MimeRa.Systems.Tools
{
	/// <summary>
	/// Collects engineering logs into an archive; the work is delegated to a new
	/// EngineeringReportsCollector for each run.
	/// </summary>
	public class CollectLogFileTool : BaseTool, ICollectLogFileTool
	{
		private readonly IArchive archive;

		public string BatchId { get; set; }

		public CollectLogFileTool(
			IArchive archive,
            IToolResult toolResult) : base("LOGS", toolResult)
		{
			// Files are extracted when the tool is constructed and removed in Dispose, so the tool
			// must be disposed to clean them up.
			ExtractFiles();

			this.archive = archive;
		}

		public void Dispose()
		{
			ClearExtractFiles();
		}

		/// <summary>
		/// The collectionType argument is not used; a collector of this run's own gets this tool's
		/// archive, BatchId and result, so the result holds only this run's collection.
		/// </summary>
		public IToolResult Run(string collectionType)
		{
			var mgr = new EngineeringReportsCollector(this.toolResult);
			mgr.archive = archive;
			mgr.BatchId = BatchId;
			var toolResult = mgr.Run();

			return toolResult;
		}

		public override IToolResult Run()
		{
			return Run(string.Empty);
		}

	}
}
