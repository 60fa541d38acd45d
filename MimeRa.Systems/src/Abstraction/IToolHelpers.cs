/*
 * Helper contract that returns the size of dump files as a double.
 */
namespace MimeRa.Systems.Abstraction
{
    public interface IToolHelpers
    {
        double GetDumpFilesSize();
    }
}
