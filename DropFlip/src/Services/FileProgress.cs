/*
 * Reports progress by overwriting a file with the latest message, ignoring I/O and access
 * failures.
 */
namespace DropFlip.Services;
public sealed class FileProgress(string path) : IProgress<string>
{
    public void Report(string value) { try { File.WriteAllText(path, value); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
