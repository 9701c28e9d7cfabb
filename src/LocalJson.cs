/*
 * Reads and writes JSON with web serializer defaults. Write streams to a uniquely named temporary
 * file beside the target, flushes it to disk and then moves it onto the target.
 */
using System.Text.Json;

namespace Toolbox.Core;

public static class LocalJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    public static T? Read<T>(string path) { using var stream = File.OpenRead(path); return JsonSerializer.Deserialize<T>(stream, Options); }
    public static void Write<T>(string path, T value, bool overwrite = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                JsonSerializer.Serialize(stream, value, Options);
                stream.Flush(true);
            }
            // With overwrite false, an existing target makes the move throw, and the finally block
            // then deletes the temporary file.
            File.Move(temporary, path, overwrite);
        }
        finally { File.Delete(temporary); }
    }
}
