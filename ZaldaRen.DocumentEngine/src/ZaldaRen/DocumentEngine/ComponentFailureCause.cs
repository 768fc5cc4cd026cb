using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a component's failure proves about this computer, as the status records it.
///
/// The code either names a condition that repeats run after run until something here
/// changes, or is null where the cause cannot be told from the way it failed. Null is the
/// stated result of the rule for an unrecognised message; it is never a guess dressed up
/// as a cause.
/// </summary>
public static class ComponentCodes
{
    public const string DocumentReader = "document-reader";
    public const string SetupReasoner = "setup-reasoner";
    public const string Tokenizer = "tokenizer";
    public const string OcrWorker = "ocr-worker";
    public const string EnhancedOcr = "enhanced-ocr";
    public const string LayoutFieldReader = "layout-field-reader";
    public const string BasicFieldReader = "basic-field-reader";
    public const string TableReader = "table-reader";
    public const string PdfACheck = "pdfa-check";
    public const string AiReviewer = "ai-reviewer";
    public const string BarcodeDecoder = "barcode-decoder";
    public const string CloudExport = "cloud-export";

    /// <summary>The components a status record maps from.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        DocumentReader,
        SetupReasoner,
        Tokenizer,
        OcrWorker,
        EnhancedOcr,
        LayoutFieldReader,
        BasicFieldReader,
        TableReader,
        PdfACheck,
        AiReviewer,
        BarcodeDecoder,
        CloudExport,
    ];
}

internal static class ComponentFailureCause
{
    internal const string Blocked = "blocked";
    internal const string MissingFile = "missing-file";
    internal const string MissingVcRuntime = "missing-vc-runtime";
    internal const string RepeatedFailure = "repeated-failure";

    /// <summary>What Windows reports when an Application Control policy stops a file running.</summary>
    internal const int BlockedExitCode = unchecked((int)0xC0E9_0002);

    /// <summary>Missing DLL.</summary>
    internal const int DllNotFoundExitCode = unchecked((int)0xC000_0135);

    /// <summary>A DLL the process loads is present but is not the one it was built against.</summary>
    internal const int EntryPointNotFoundExitCode = unchecked((int)0xC000_0139);

    /// <summary>The Win-32 form of a blocked image. A process started directly reports this, not the NTSTATUS above.</summary>
    internal const int BlockedWin32Error = 4551;

    private const int FileNotFoundWin32Error = 2;
    private const int PathNotFoundWin32Error = 3;

    /// <summary>The text Windows puts in the message for a blocked image.</summary>
    private const string BlockedMessage = "An Application Control policy has blocked this file";

    /// <summary>The loader's name for a DLL it could not bring into the process.</summary>
    private const string DllLoadFailedMessage = "DLL load failed";

    /// <summary>What a process's exit code shows, or null where it shows nothing named.</summary>
    internal static string? OfExitCode(int? exitCode)
    {
        // A null exit code and an unnamed one both give null, so the caller moves on to the
        // exception chain.
        return exitCode is not { } code
            ? null
            : code switch
            {
                DllNotFoundExitCode or EntryPointNotFoundExitCode => MissingVcRuntime,
                BlockedExitCode => Blocked,
                _ => null,
            };
    }

    /// <summary>
    /// What the text of a failure shows, for failures that only arrive as a message.
    ///
    /// The text is the part that can overlap with other conditions, so this is tested
    /// only after the structured ones have been ruled out.
    /// </summary>
    internal static string? OfMessage(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return null;
        }

        // The blocked text is tested before the DLL text, so a message holding both reads as
        // blocked.
        if (message.Contains(BlockedMessage, StringComparison.OrdinalIgnoreCase))
        {
            return Blocked;
        }

        if (message.Contains(DllLoadFailedMessage, StringComparison.OrdinalIgnoreCase))
        {
            return MissingVcRuntime;
        }

        return null;
    }

    /// <summary>
    /// What an exit code, a failure and its inner causes, and lastly the output show,
    /// in that order.
    /// </summary>
    internal static string? Of(Exception failure, int? exitCode = null, IEnumerable<string>? output = null)
    {
        // A named exit code wins over anything the exception says, since it is the structured
        // evidence.
        if (OfExitCode(exitCode) is { } coded)
        {
            return coded;
        }

        string? found = null;

        // The loop walks inner causes and stops at the first that names a cause; an outer cause is
        // always tried before its inner ones.
        for (Exception? cause = failure; cause is not null && found is null; cause = cause.InnerException)
        {
            if (cause is AggregateException aggregate)
            {
                // Each inner failure of an aggregate is classified on its own, first match wins,
                // and without the exit code or output passed here.
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    found ??= Of(inner);
                }
            }

            if (found is null)
            {
                // Only reached when the aggregate gave nothing, so the aggregate itself is still
                // checked by type.
                found = cause switch
                {
                    IProcessExitFailure withExit => OfExitCode(withExit.ExitCode),
                    Win32Exception { NativeErrorCode: FileNotFoundWin32Error or PathNotFoundWin32Error } => MissingFile,
                    Win32Exception { NativeErrorCode: BlockedWin32Error } => Blocked,
                    FileNotFoundException or DirectoryNotFoundException => MissingFile,
                    DllNotFoundException => MissingVcRuntime,
                    _ => null,
                };
            }

            // The message is the fallback for each cause, tried after its type has been ruled out.
            found ??= OfMessage(cause.Message);
        }

        // Output lines are only read when neither the exit code nor any exception named a cause;
        // the first matching line decides.
        if (found is null && output is not null)
        {
            foreach (string line in output)
            {
                if ((found = OfMessage(line)) is not null)
                {
                    break;
                }
            }
        }

        return found;
    }

    /// <summary>
    /// The exit code carried anywhere in a failure's inner causes, wherever the exit
    /// code itself could not be read from.
    /// </summary>
    internal static int? ExitCodeOf(Exception failure)
    {
        // Returns the outermost exit code found; one on a deeper cause is shadowed.
        for (Exception? cause = failure; cause is not null; cause = cause.InnerException)
        {
            if (cause is IProcessExitFailure withExit)
            {
                return withExit.ExitCode;
            }
        }

        return null;
    }
}
