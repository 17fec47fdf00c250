namespace SELVEZO.CleanUninstaller.Utils;

/// <summary>
/// Splits a Windows uninstall command into the program and the rest of the line.
/// </summary>
public static class CommandLineParser
{
    public static (string Executable, string Arguments) Split(string commandLine)
    {
        var line = commandLine.Trim();
        if (line.Length == 0)
        {
            return (string.Empty, string.Empty);
        }

        // A quoted program ends at its closing quote; a missing closing quote takes the whole line.
        if (line[0] == '"')
        {
            var close = line.IndexOf('"', 1);
            return close < 0
                ? (line[1..].Trim(), string.Empty)
                : (line[1..close].Trim(), line[(close + 1)..].Trim());
        }

        // An unquoted path may hold spaces, so it runs up to the first ".exe" that ends a word.
        var index = 0;
        while ((index = line.IndexOf(".exe", index, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var end = index + ".exe".Length;
            if (end == line.Length || char.IsWhiteSpace(line[end]))
            {
                return (line[..end], line[end..].Trim());
            }
            index = end;
        }

        // Without ".exe" the program is the first word.
        var space = line.IndexOfAny([' ', '\t']);
        return space < 0 ? (line, string.Empty) : (line[..space], line[(space + 1)..].Trim());
    }
}
