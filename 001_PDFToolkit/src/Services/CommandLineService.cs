/*
 * Turns the application's command line into a CommandLineArguments value. Parse walks the
 * arguments left to right, so a later switch overwrites the Action or FilePath set by an earlier
 * one. The three context-menu switches store their own switch text in FilePath and set Action to
 * None. Unrecognised arguments are skipped.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;
using PDFToolkit.Models;
using PDFToolkit.ViewModels.Splitter;

namespace PDFToolkit.Services;

/// <summary>
/// Resolves command line arguments.
/// </summary>
public static class CommandLineService
{
    /// <summary>
    /// Parses command line arguments and returns a structured result.
    /// </summary>
    /// <param name="args">The application command line arguments.</param>
    /// <returns>Parsed command line arguments.</returns>
    public static CommandLineArguments Parse(string[] args)
    {
        var result = new CommandLineArguments();

        // A null or empty array yields the default result.
        if (args == null || args.Length == 0)
        {
            return result;
        }

        for (var i = 0; i < args.Length; i++)
        {
            // Switch names match in any case; the --file path keeps its own.
            var arg = args[i].Trim().ToLowerInvariant();

            if (arg.StartsWith("--action="))
            {
                // Nine is the length of "--action=", so "--Action=Split" gives "split" and then
                // ToolType.Split.
                var value = arg[9..];
                result.Action = ParseAction(value);
            }
            else if (arg.StartsWith("--file="))
            {
                // Slices the original, not the lower-cased copy, so the path keeps its case; seven
                // is the length of "--file=".
                var value = args[i].Trim()[7..];
                result.FilePath = Unquote(value);
            }
            else if (arg == "--register-context-menu")
            {
                // Replaces any path from an earlier --file; a later --file would replace this
                // switch text.
                result.Action = ToolType.None;
                result.FilePath = "--register-context-menu";
            }
            else if (arg == "--unregister-context-menu")
            {
                result.Action = ToolType.None;
                result.FilePath = "--unregister-context-menu";
            }
            else if (arg == "--updated")
            {
                result.IsAfterUpdate = true;
            }
            else if (arg == "--diagnose-context-menu")
            {
                result.Action = ToolType.None;
                result.FilePath = "--diagnose-context-menu";
            }
        }

        return result;
    }

    private static ToolType ParseAction(string value)
    {
        // Unknown names map to None rather than failing.
        return value.ToLowerInvariant() switch
        {
            "split"    => ToolType.Split,
            "merge"    => ToolType.Merge,
            "compress" => ToolType.Compress,
            "protect"  => ToolType.Protect,
            "unlock"   => ToolType.Unlock,
            "rotate"   => ToolType.Rotate,
            "watermark" => ToolType.Watermark,
            "sign"     => ToolType.Sign,
            "ocr"      => ToolType.Ocr,
            "toimage" or "convert" or "convert-to-images" or "converttoimages" => ToolType.ConvertToImages,
            "extract-pages" or "extractpages" => ToolType.ExtractPages,
            "pdfviewer" or "view" or "pdf-viewer" => ToolType.PdfViewer,
            _          => ToolType.None
        };
    }

    private static string Unquote(string value)
    {
        // The length check stops a lone quote from counting as both ends, so a single '"' comes
        // back unchanged.
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            return value[1..^1];
        }
        return value;
    }
}
