/*
 * Frames lines in a text box: each row is padded to the longest line's width between "+--+"
 * borders, e.g. width 3 gives "+-----+".
 */
namespace GrepoBot.Engine.Logging;

public static class LogBox
{
    public static string Format(IReadOnlyCollection<string> lines)
    {
        // Max throws on an empty collection, so callers must pass at least one line.
        int width = lines.Max(line => line.Length);
        string border = "+" + new string('-', width + 2) + "+";
        IEnumerable<string> body = lines.Select(line => "| " + line.PadRight(width) + " |");

        return string.Join('\n', new[] { border }.Concat(body).Append(border));
    }
}
