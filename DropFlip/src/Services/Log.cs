/*
 * Appends timestamped records, one JSON object per line, to a log file in a folder under the
 * application's base directory.
 */
using System;
using System.IO;
using System.Text.Json;
namespace DropFlip.Services;
public static class Log
{
    public static string DirectoryPath => Path.Combine(AppContext.BaseDirectory, "logs");
    public static void Write(string kind, string message)
    {
        // An IO or access failure drops the record instead of reaching the caller.
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            File.AppendAllText(Path.Combine(DirectoryPath, "dropflip.jsonl"), JsonSerializer.Serialize(new { utc = DateTime.UtcNow, kind, message }) + Environment.NewLine);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
