/*
 * Parses the arguments, expands the inputs into source and destination pairs, converts each pair
 * through DocxConverter on up to N threads, and then reports the results. A null destination
 * leaves the output path to the converter. Summary lines are stored by index and printed only
 * after every job has finished, so they follow input order whatever order the jobs finish in. Exit
 * code is 0 when all files succeed, 1 if any throws ConversionException, and 2 for usage errors or
 * when no files are found.
 */
namespace Docxpdf.Cli;

/// <summary>
/// `docxpdf` command line. Converts one or more .docx files to PDF.
///
/// ```
/// docxpdf report.docx                 -> report.pdf
/// docxpdf a.docx b.docx -o out/       -> out/a.pdf, out/b.pdf
/// docxpdf --fonts ./fonts *.docx
/// docxpdf .                           -> every .docx in the folder
/// ```
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        var inputs = new List<string>();
        string? output = null;
        bool quiet = false;
        int jobs = 1;

        // Each option that takes a value advances i past it, so "-o out a.docx" sets output to
        // "out" and then adds a.docx as an input.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            switch (arg)
            {
                case "-o" or "--output":
                    if (++i >= args.Length) return Usage("-o needs a value");
                    output = args[i];
                    break;
                case "-q" or "--quiet":
                    quiet = true;
                    break;
                case "-j" or "--jobs":
                    // Values below 1, or values that are not numbers, are rejected before they
                    // reach MaxDegreeOfParallelism.
                    if (++i >= args.Length || !int.TryParse(args[i], out jobs) || jobs < 1)
                        return Usage("--jobs needs a number");
                    break;
                case "--fonts":
                    if (++i >= args.Length) return Usage("--fonts needs a folder");
                    // Font folders are registered as soon as the option is parsed, so they apply
                    // to every later conversion; several folders are split on the platform path
                    // separator.
                    DocxConverter.SetFontDirectories(args[i].Split(Path.PathSeparator));
                    break;
                case "-h" or "--help":
                    Help();
                    return 0;
                case "--version":
                    Console.WriteLine("docxpdf " + typeof(DocxConverter).Assembly.GetName().Version!.ToString(3));
                    return 0;
                default:
                    // A bare "-" is not treated as an option and is added as an input path.
                    if (arg.StartsWith("-") && arg.Length > 1) return Usage("unknown option " + arg);
                    inputs.Add(arg);
                    break;
            }
        }

        if (inputs.Count == 0) return Usage("no input files");

        // A folder can hold no .docx files, so an input list that is not empty can still produce
        // no work.
        List<(string Src, string? Dst)> work = Targets(inputs, output);
        if (work.Count == 0)
        {
            Console.Error.WriteLine("No .docx files found.");
            return 2;
        }

        int failures = 0;
        string[] lines = new string[work.Count];
        Parallel.For(
            0, work.Count,
            new ParallelOptions { MaxDegreeOfParallelism = jobs },
            k =>
            {
                (string src, string? dst) = work[k];
                try
                {
                    ConversionResult r = DocxConverter.Convert(src, dst);
                    string line = $"{src} -> {r.OutputPath} ({r.Pages} page{(r.Pages == 1 ? "" : "s")})";
                    foreach (string w in r.Warnings) line += "\n  note: " + w;
                    lines[k] = quiet ? null! : line;
                }
                catch (ConversionException e)
                {
                    // Jobs run on several threads, so the count is incremented atomically.
                    Interlocked.Increment(ref failures);
                    // Errors print at once, unlike the successes, and the lock keeps lines from
                    // concurrent jobs from interleaving.
                    lock (Console.Error) Console.Error.WriteLine("error: " + src + ": " + e.Message);
                }
            });
        foreach (string? l in lines) if (l is not null) Console.WriteLine(l);

        // Substitutions collected across all conversions are listed once, with the collection
        // locked while it is enumerated.
        if (!quiet)
            lock (Fonts.FontRegistry.Library.Substitutions)
                foreach (KeyValuePair<string, string> kv in Fonts.FontRegistry.Library.Substitutions)
                    Console.WriteLine($"  font: '{kv.Key}' not installed, used '{kv.Value}'");

        return failures > 0 ? 1 : 0;
    }

    /// <summary>
    /// Folders expand to their .docx files, skipping names that start with "~$", sorted ordinally.
    /// If -o names a folder input or is used with several sources, it is treated as a folder, so
    /// a.docx becomes out/a.pdf; with a single plain file it is the PDF path unless a directory of
    /// that name exists.
    /// </summary>
    private static List<(string Src, string? Dst)> Targets(List<string> inputs, string? output)
    {
        var list = new List<(string Src, string? Dst)>();
        foreach (string input in inputs)
        {
            bool isDir = Directory.Exists(input);
            List<string> files = isDir
                ? Directory.GetFiles(input, "*.docx")
                    .Where(f => !Path.GetFileName(f).StartsWith("~$")).OrderBy(f => f, StringComparer.Ordinal).ToList()
                : new List<string> { input };

            foreach (string src in files)
            {
                string file = Path.ChangeExtension(Path.GetFileName(src), ".pdf");
                if (output is null) list.Add((src, null));
                else if (files.Count > 1 || isDir || inputs.Count > 1) list.Add((src, Path.Combine(output, file)));
                else list.Add((src, Directory.Exists(output) ? Path.Combine(output, file) : output));
            }
        }
        return list;
    }

    /// <summary>
    /// Prints the message and then the help to stderr, and returns 2 so callers can return it
    /// directly.
    /// </summary>
    private static int Usage(string msg) { Console.Error.WriteLine("docxpdf: " + msg); Help(); return 2; }

    private static void Help()
    {
        Console.Error.WriteLine(
            """
            usage: docxpdf [-o OUTPUT] [-q] [-j N] [--fonts DIRS] [--version] inputs...

            Convert .docx files to PDF.

              inputs              .docx files or folders
              -o, --output        output file, or folder for several inputs
              -q, --quiet         only print errors
              -j, --jobs N        convert N files in parallel
              --fonts DIRS        extra font folders (searched first)

            """);
    }
}
