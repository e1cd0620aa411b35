/*
 * Two plain enums: how the crash prompt presents itself, and how sending logs ended.
 */
namespace BravoTra.Diagnostics;

/// <summary>
/// How the crash flow presents itself.
/// </summary>
public enum CrashPromptMode
{
    Crash,

    Pending,

    SendLogs,

    CrashAlreadySent
}

/// <summary>
/// The outcome of sending the logs.
/// </summary>
public enum SendLogsOutcome
{
    Canceled,

    Sent,

    Failed
}

/// <summary>
/// What the player answered in the crash prompt: whether to send, their note and email, and
/// whether to send such reports from now on without asking.
/// </summary>
public sealed record CrashAnswer(bool Send, string Note, string Email, bool AlwaysSend);
