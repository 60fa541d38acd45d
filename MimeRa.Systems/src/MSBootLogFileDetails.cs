/// <summary>
/// Holds a file's name, the command string recorded for producing that file, and its creation, last
/// access and last write times, all set by the constructor and changeable afterwards.
/// </summary>
public class MSBootLogFileDetails
{
    public string FileName { get; set; }
    public string CommandForFileGeneraton { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime LastAccessTime { get; set; }
    public DateTime LastWriteTime { get; set; }

    public MSBootLogFileDetails(string fileName, string commandForFileGeneraton, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime)
    {
        FileName = fileName;
        CommandForFileGeneraton = commandForFileGeneraton;
        CreationTime = creationTime;
        LastAccessTime = lastAccessTime;
        LastWriteTime = lastWriteTime;
    }
}
