/*
 * Checks that CommandLineParser.Split separates an uninstall command line into the program path
 * and the rest. The cases cover a quoted path with spaces, an unquoted path with spaces, a bare
 * tool name with switches and a blank line.
 */
using SELVEZO.CleanUninstaller.Utils;

namespace SELVEZO.CleanUninstaller.Tests;

public sealed class CommandLineParserTests
{
    [Theory]
    [InlineData("\"C:\\Program Files\\A\\unins000.exe\" /SILENT", "C:\\Program Files\\A\\unins000.exe", "/SILENT")]
    [InlineData("C:\\Program Files\\A\\uninstall.exe /S", "C:\\Program Files\\A\\uninstall.exe", "/S")]
    [InlineData("MsiExec.exe /X{12345678-1234-1234-1234-123456789012}", "MsiExec.exe", "/X{12345678-1234-1234-1234-123456789012}")]
    [InlineData("C:\\A.exe.d\\uninst.exe", "C:\\A.exe.d\\uninst.exe", "")]
    [InlineData("   ", "", "")]
    public void Split_FindsProgramAndArguments(string line, string executable, string arguments)
    {
        // The unquoted rows show the cut comes after the ".exe" that ends the path, not at the
        // first space and not at a ".exe" inside a folder name. A blank line gives two empty
        // strings.
        var parsed = CommandLineParser.Split(line);
        Assert.Equal(executable, parsed.Executable);
        Assert.Equal(arguments, parsed.Arguments);
    }
}
