// Stand-in backend: the JSON files and blobs it keeps under its data folder.
using System.Text.Json;

namespace Taldevan.Stubs.Backend;

public sealed class StubStore
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();

    public StubStore(string dataDirectory, string seedDirectory)
    {
        DataDirectory = Path.GetFullPath(dataDirectory);
        SeedDirectory = seedDirectory;
        Directory.CreateDirectory(DataDirectory);
    }

    public string DataDirectory { get; }

    public string SeedDirectory { get; }

    /// <summary>Reads a JSON file of the data folder, else of the seed folder, else the fallback.</summary>
    public T Read<T>(string name, Func<T> fallback)
    {
        lock (_gate)
        {
            foreach (var path in new[] { Path.Combine(DataDirectory, name), Path.Combine(SeedDirectory, name) })
            {
                if (File.Exists(path))
                {
                    return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? fallback();
                }
            }

            return fallback();
        }
    }

    public void Write<T>(string name, T value)
    {
        lock (_gate)
        {
            var path = Path.Combine(DataDirectory, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
        }
    }

    /// <summary>Reads, changes and writes one JSON file under the store's lock.</summary>
    public TResult Update<T, TResult>(string name, Func<T> fallback, Func<T, TResult> change)
    {
        lock (_gate)
        {
            var value = Read(name, fallback);
            var result = change(value);
            Write(name, value);
            return result;
        }
    }

    /// <summary>Adds text to the end of a file of the data folder (for example one NDJSON line).</summary>
    public void Append(string name, string text)
    {
        lock (_gate)
        {
            var path = Path.Combine(DataDirectory, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, text);
        }
    }

    public string BlobPath(string id) => Path.Combine(DataDirectory, "blobs", id);
}
