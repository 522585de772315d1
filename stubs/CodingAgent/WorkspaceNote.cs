// Stand-in for the coding-agent CLIs: the little real work a turn does. The prompt is written into
// the next free work-note-N.md of the workspace (cwd), only when the user approved it.
namespace Taldevan.Stubs.CodingAgent;

internal sealed class WorkspaceNote
{
    private WorkspaceNote(string path, string content)
    {
        Path = path;
        Content = content;
    }

    public string Path { get; }

    public string Content { get; }

    public string FileName => System.IO.Path.GetFileName(Path);

    public static WorkspaceNote Plan(string cwd, string prompt)
    {
        var directory = string.IsNullOrWhiteSpace(cwd) ? Environment.CurrentDirectory : cwd;
        var number = 1;
        while (File.Exists(System.IO.Path.Combine(directory, $"work-note-{number}.md")))
        {
            number++;
        }

        return new WorkspaceNote(System.IO.Path.Combine(directory, $"work-note-{number}.md"), prompt.Trim() + "\n");
    }

    public string Reason => $"{FileName} に依頼内容を書き込みます。";

    /// <summary>Writes the note and says what was done, or says that nothing was written.</summary>
    public string Carry(bool approved, string? model)
    {
        var by = string.IsNullOrWhiteSpace(model) ? string.Empty : $"（{model}）";
        if (!approved)
        {
            return $"{FileName} への書き込みは承認されなかったため、ファイルは変更していません{by}。";
        }

        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllText(Path, Content);
        return $"依頼内容（{Content.Trim().Length}文字）を {FileName} に書き込みました{by}。";
    }

    /// <summary>The reply in a few pieces, as a streaming agent sends it.</summary>
    public static IEnumerable<string> Chunks(string reply)
    {
        var size = Math.Max(1, reply.Length / 3 + 1);
        for (var start = 0; start < reply.Length; start += size)
        {
            yield return reply.Substring(start, Math.Min(size, reply.Length - start));
        }
    }
}
