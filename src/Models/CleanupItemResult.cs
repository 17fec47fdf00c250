/*
 * Records whether cleaning one leftover target of a given kind succeeded, with a message for
 * display.
 */
namespace SELVEZO.CleanUninstaller.Models;

public sealed record CleanupItemResult(
    string Target,
    LeftoverKind Kind,
    bool Success,
    string Message);
