/*
 * Frames each JSON message as a single UTF-8 line ending in a newline, using the web serializer
 * defaults of camelCase names and case-insensitive reading. Writers serialize the value, append
 * the newline and flush. Stream readers collect bytes up to the newline and deserialize them,
 * returning default when the stream ends before a message starts. RawLineHasProperty and
 * DeserializeRaw let a caller inspect a raw line before choosing the type to deserialize it as.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TeamAccess.Core.Networking;

public static class JsonLineProtocol
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellationToken)
    {
        string json = JsonSerializer.Serialize(value, Options) + "\n";
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        await stream.WriteAsync(bytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        string? raw = await ReadRawLineAsync(stream, cancellationToken);
        return raw is null ? default : JsonSerializer.Deserialize<T>(raw, Options);
    }

    public static async Task<string?> ReadRawLineAsync(Stream stream, CancellationToken cancellationToken)
    {
        using MemoryStream line = new MemoryStream();
        // Reading one byte at a time never consumes anything past the newline, so data that
        // follows a JSON line on the same stream is left for the next reader.
        byte[] one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one, cancellationToken) == 0)
            {
                // A clean end between messages yields null, while an end in the middle of a
                // message throws.
                return line.Length == 0 ? null : throw new InvalidDataException("The JSON message was incomplete.");
            }
            if (one[0] == (byte)'\n')
            {
                break;
            }
            line.WriteByte(one[0]);
            // The newline is not counted: a line of 65,536 bytes is accepted, and the 65,537th
            // byte throws.
            if (line.Length > 65536)
            {
                throw new InvalidDataException("The JSON message exceeded the maximum length.");
            }
        }

        // A trailing carriage return stays in the string, which the JSON parser accepts as
        // whitespace.
        return Encoding.UTF8.GetString(line.ToArray());
    }

    public static T? DeserializeRaw<T>(string? raw)
    {
        return raw is null ? default : JsonSerializer.Deserialize<T>(raw, Options);
    }

    public static bool RawLineHasProperty(string? raw, string propertyName)
    {
        if (raw is null)
        {
            return false;
        }
        using JsonDocument document = JsonDocument.Parse(raw);
        // The name match is case-sensitive, and only a non-empty string value counts. A root that
        // is not an object makes TryGetProperty throw InvalidOperationException, and invalid JSON
        // makes Parse throw.
        return document.RootElement.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.String && value.GetString()?.Length > 0;
    }

    public static async Task<T?> ReadAsync<T>(TextReader reader, CancellationToken cancellationToken)
    {
        // This overload relies on the reader's own line splitting, which also accepts \r\n
        // endings.
        string? line = await reader.ReadLineAsync(cancellationToken);
        return line is null ? default : JsonSerializer.Deserialize<T>(line, Options);
    }
}
