using MimeRa.Systems.Abstraction;

namespace MimeRa.Systems.Tools
{
	/// <summary>
	/// Collects engineering logs into an archive; the work is delegated to the shared
	/// EngineeringReportsCollector instance.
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
		/// The collectionType argument is not used; the shared collector gets this tool's archive
		/// and BatchId, overwriting values set by any earlier caller.
		/// </summary>
		public override IToolResult Run()
		{
			return Run(string.Empty);
		}

		public IToolResult Run(string collectionType)
		{
			var mgr = EngineeringReportsCollector.Instance;
			mgr.archive = archive;
			mgr.BatchId = BatchId;
			var toolResult = mgr.Run();

			return toolResult;
		}

	}
}
