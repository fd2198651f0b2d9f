/*
 * Wraps console output in small coloured helpers and line-based prompts, all funnelled through
 * With, which sets a foreground colour, runs the write and restores the previous colour even if
 * the write throws. Writes tolerate a missing or redirected console because Init and With swallow
 * the exceptions that console property access can raise. Prompts read a whole line, trim it and
 * map an empty answer to a default, so pressing Enter is a valid reply to each of them.
 */
using System.Text;

namespace Quarinix.Cli;

/// <summary>Console output with colour, and nothing else — logic lives in Quarinix.Core.</summary>
internal static class Ui
{
    public const string Cyan = "cyan";

    /// <summary>
    /// Call before any output so the box-drawing and tick characters print correctly; the title
    /// sits in its own try so a failure there does not affect the encoding.
    /// </summary>
    public static void Init()
    {
        try
        {
            Console.OutputEncoding = Encoding.UTF8;
            Console.InputEncoding = Encoding.UTF8;
        }
        catch { /* no console */ }
        try { Console.Title = "Quarinix Boost"; } catch { /* no console */ }
    }

    public static void Banner(string? subtitle = null)
    {
        Console.WriteLine();
        With(ConsoleColor.Cyan, () =>
        {
            Console.WriteLine("  ╔══════════════════════════════════════════════════════════╗");
            Console.WriteLine("  ║   █▄▄ ▄▀▄ ▄▀▄ ▄▀▀ ▀█▀                                    ║");
            Console.WriteLine("  ║   █▄█ ▀▄▀ ▀▄▀ ▄██  █                                     ║");
            Console.WriteLine("  ╚══════════════════════════════════════════════════════════╝");
        });
        if (!string.IsNullOrEmpty(subtitle)) Dim("   " + subtitle);
        Console.WriteLine();
    }

    public static void Head(string text)
    {
        Console.WriteLine();
        With(ConsoleColor.White, () => Console.WriteLine("  " + text));
        // The underline is the text length plus 20, capped at 60: a 32-character heading gives 52
        // dashes, a 45-character one gives 60.
        With(ConsoleColor.DarkGray, () => Console.WriteLine("  " + new string('─', Math.Min(60, text.Length + 20))));
    }

    public static void Line(string text = "") => Console.WriteLine("  " + text);
    public static void Dim(string text) => With(ConsoleColor.DarkGray, () => Console.WriteLine(text));
    public static void Info(string text) => With(ConsoleColor.Gray, () => Console.WriteLine("  " + text));
    public static void Ok(string text) => With(ConsoleColor.Green, () => Console.WriteLine("  ✔ " + text));
    public static void Warn(string text) => With(ConsoleColor.Yellow, () => Console.WriteLine("  ! " + text));
    public static void Err(string text) => With(ConsoleColor.Red, () => Console.WriteLine("  ✘ " + text));
    public static void Step(string text) => With(ConsoleColor.Cyan, () => Console.WriteLine("  " + text));

    /// <summary>
    /// The key is padded to pad characters so values line up; a longer key is not truncated and
    /// pushes its value to the right.
    /// </summary>
    public static void KeyVal(string key, string value, int pad = 18)
    {
        Console.Write("  ");
        With(ConsoleColor.DarkGray, () => Console.Write(key.PadRight(pad)));
        Console.WriteLine(value);
    }

    /// <summary>y/N confirmation. Default is "no" because everything here changes a machine.</summary>
    public static bool Confirm(string question, bool defaultYes = false)
    {
        Console.WriteLine();
        With(ConsoleColor.Yellow, () => Console.Write("  " + question + (defaultYes ? " [Y/n] " : " [y/N] ")));
        // A closed input stream returns null, which is treated like Enter and yields the default.
        // Only "y" or "yes" count as yes; any other text, such as "n" or "ok", is no.
        var answer = (Console.ReadLine() ?? "").Trim().ToLowerInvariant();
        if (answer.Length == 0) return defaultYes;
        return answer == "y" || answer == "yes";
    }

    public static string Ask(string question, string? @default = null)
    {
        With(ConsoleColor.Cyan, () => Console.Write("  " + question + (@default is null ? ": " : " [" + @default + "]: ")));
        var answer = (Console.ReadLine() ?? "").Trim();
        // Returns the default for an empty answer, or an empty string when there is no default;
        // PickGame relies on that empty string to go back.
        return answer.Length == 0 ? (@default ?? "") : answer;
    }

    public static void Pause(string msg = "Press Enter to go back…")
    {
        Console.WriteLine();
        Dim("  " + msg);
        Console.ReadLine();
    }

    private static void With(ConsoleColor c, Action body)
    {
        ConsoleColor old;
        // If the colour cannot be read, the body still runs uncoloured, and the restore is wrapped
        // as well, so console colour errors do not stop the output.
        try { old = Console.ForegroundColor; } catch { body(); return; }
        try { Console.ForegroundColor = c; body(); }
        finally { try { Console.ForegroundColor = old; } catch { } }
    }
}
