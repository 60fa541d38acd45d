/*
 * Base tool contract; the default RunAsync runs Run synchronously and wraps its result in a
 * completed task.
 */
namespace MimeRa.Systems.Abstraction
{
    public interface ITool
    {
        string BatchId { get; set; }

        IToolResult Run();
        Task<IToolResult> RunAsync() => Task.FromResult(Run());
    }
}
