using System.Text;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Reads the "spokenText" value out of a routing JSON reply while it streams in, so the spoken
/// part can be shown and spoken before the reply is complete. JSON escapes in the value are
/// decoded; a \u escape is held back until all four digits have arrived.
/// </summary>
internal sealed class CharacterRouteStreamParser
{
    private const string SpokenTextKey = "\"spokenText\"";

    private readonly StringBuilder _raw = new();
    private readonly StringBuilder _spokenText = new();
    private int _valueStart = -1;
    private int _position;
    private bool _completed;

    public string SpokenTextSoFar => _spokenText.ToString();

    /// <summary>
    /// True once the closing quote of the spoken text has arrived.
    /// </summary>
    public bool SpokenTextCompleted => _completed;

    /// <summary>
    /// Adds a piece of the reply and returns the spoken text it completed, if any.
    /// </summary>
    public string Feed(string delta)
    {
        _raw.Append(delta);
        if (_completed)
        {
            return string.Empty;
        }

        if (_valueStart < 0 && !TryFindValueStart())
        {
            return string.Empty;
        }

        var added = new StringBuilder();
        while (_position < _raw.Length)
        {
            var character = _raw[_position];
            if (character == '"')
            {
                _completed = true;
                _position++;
                break;
            }

            if (character != '\\')
            {
                added.Append(character);
                _position++;
                continue;
            }

            if (_position + 1 >= _raw.Length)
            {
                break;
            }

            var escaped = _raw[_position + 1];
            if (escaped == 'u')
            {
                if (_position + 6 > _raw.Length)
                {
                    break;
                }

                added.Append((char)Convert.ToInt32(_raw.ToString(_position + 2, 4), 16));
                _position += 6;
                continue;
            }

            added.Append(escaped switch
            {
                'n' => '\n',
                't' => '\t',
                'r' => '\r',
                'b' => '\b',
                'f' => '\f',
                _ => escaped
            });
            _position += 2;
        }

        _spokenText.Append(added);
        return added.ToString();
    }

    private bool TryFindValueStart()
    {
        var text = _raw.ToString();
        var key = text.IndexOf(SpokenTextKey, StringComparison.Ordinal);
        if (key < 0)
        {
            return false;
        }

        var colon = text.IndexOf(':', key + SpokenTextKey.Length);
        var quote = colon < 0 ? -1 : text.IndexOf('"', colon + 1);
        if (quote < 0 || text[(colon + 1)..quote].Any(character => !char.IsWhiteSpace(character)))
        {
            return false;
        }

        _valueStart = quote + 1;
        _position = _valueStart;
        return true;
    }
}
