/*
 * Runs the command-line entry point in-process and checks its printed lines, error messages and
 * exit codes. Main is not public, so it is found by reflection, and Run redirects both console
 * writers around each call. Folder prepares temporary folders of generated documents. The tests
 * cover converting one file beside itself, a folder into an output folder with parallel jobs, font
 * and image notes, per-file failures and usage errors.
 */
using System.Reflection;
using Xunit;
using static Docxpdf.Tests.TestDocx;

namespace Docxpdf.Tests;

/// <summary>The command line through its own Main, output and exit code.</summary>
public class CliTests
{
    /// <summary>
    /// Loads the docxpdf assembly by name and takes its non-public static Main; the null-forgiving
    /// operators turn a missing type or method into a failure as soon as the class is initialised.
    /// </summary>
    static readonly MethodInfo Main = Assembly.Load("docxpdf").GetType("Docxpdf.Cli.Program")!
        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// Both console writers are swapped for string writers and restored in finally, so output from
    /// one call never leaks into the next and the real console comes back even if Main throws;
    /// Main's result is unboxed as the exit code.
    /// </summary>
    static (int Code, string Out, string Err) Run(params string[] args)
    {
        var (o, e) = (Console.Out, Console.Error);
        var (so, se) = (new StringWriter(), new StringWriter());
        Console.SetOut(so); Console.SetError(se);
        try { return ((int)Main.Invoke(null, new object[] { args })!, so.ToString(), se.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); }
    }

    /// <summary>
    /// Each named file becomes a one-paragraph document reading "Text of" followed by its name, in
    /// a fresh temporary folder.
    /// </summary>
    static string Folder(params string[] names)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        foreach (string n in names) File.WriteAllBytes(Path.Combine(dir, n), Docx(Paras("Text of " + n)));
        return dir;
    }

    [Fact]
    public void ConvertsOneFileBesideItself()
    {
        string dir = Folder("a.docx");
        var (code, output, _) = Run(Path.Combine(dir, "a.docx"));
        Assert.Equal(0, code);
        // Without -o the PDF goes next to the input with the same base name, and the report line
        // gives the page count.
        Assert.StartsWith($"{dir}/a.docx -> {dir}/a.pdf (1 page)", output);
        Assert.Contains("Text of a.docx", PageTexts(File.ReadAllBytes(Path.Combine(dir, "a.pdf")))[0]);
    }

    [Fact]
    public void FolderInputsToOutputFolderInParallelAndQuietly()
    {
        // A name starting with ~$ is in the folder too, but only a.pdf and b.pdf are expected, so
        // such files are skipped.
        string dir = Folder("a.docx", "b.docx", "~$a.docx");
        string outDir = Path.Combine(dir, "out");
        var (code, output, _) = Run(dir, "-o", outDir, "-j", "2");
        Assert.Equal(0, code);
        Assert.Equal(new[] { "a.pdf", "b.pdf" }, Directory.GetFiles(outDir).Select(Path.GetFileName).Order());
        // Even with two jobs, the report lists the files in name order.
        Assert.True(output.IndexOf("a.docx") < output.IndexOf("b.docx"));

        string single = Path.Combine(dir, "single.pdf");
        (code, output, _) = Run("-q", Path.Combine(dir, "a.docx"), "-o", single);
        Assert.Equal((0, ""), (code, output));
        Assert.True(File.Exists(single));
    }

    [Fact]
    public void FontSubstitutionsAndNotesArePrinted()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string body = "<w:p><w:r><w:rPr><w:rFonts w:ascii=\"Nosuch Sans\" w:hAnsi=\"Nosuch Sans\"/></w:rPr><w:t>x</w:t></w:r></w:p>" +
            "<w:p><w:r><w:drawing><wp:inline><wp:extent cx=\"9144\" cy=\"9144\"/><wp:docPr id=\"1\" name=\"g\"/><a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
            "<pic:pic><pic:blipFill><a:blip r:embed=\"i\"/></pic:blipFill></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>";
        // The image part holds three bytes that cannot be read as an image, which produces the
        // note; the run asks for a font that is not installed, which produces the font line.
        File.WriteAllBytes(Path.Combine(dir, "f.docx"), Docx(body, new() { ["word/media/x.png"] = new byte[] { 1, 2, 3 } },
            Rel("i", "image", "media/x.png")));
        // --fonts points at a folder holding only the document, so it adds no fonts.
        var (code, output, _) = Run("--fonts", dir, Path.Combine(dir, "f.docx"));
        Assert.Equal(0, code);
        Assert.Contains("\n  note: Some images could not be read and were left out.", output);
        Assert.Contains("  font: 'Nosuch Sans' not installed, used '", output);
    }

    [Fact]
    public void FailuresAndUsageErrors()
    {
        string dir = Folder("good.docx");
        File.WriteAllText(Path.Combine(dir, "bad.docx"), "not a zip");
        // One bad file, one missing file and one good one: the two failures go to standard error
        // and set exit code 1, but the good file still converts.
        var (code, output, err) = Run(Path.Combine(dir, "bad.docx"), Path.Combine(dir, "missing.docx"), Path.Combine(dir, "good.docx"), "-o", dir);
        Assert.Equal(1, code);
        Assert.Contains("error: " + Path.Combine(dir, "bad.docx") + ": Not a .docx file (not a ZIP package): bad.docx", err);
        Assert.Contains("error: " + Path.Combine(dir, "missing.docx") + ": File not found: ", err);
        Assert.Contains("good.docx ->", output);

        // Usage errors, such as no inputs, an unknown option, a missing value or a -j that is zero
        // or not a number, exit with 2.
        Assert.Equal(2, Run().Code);
        Assert.Contains("docxpdf: no input files", Run().Err);
        Assert.Contains("docxpdf: unknown option --bogus", Run("--bogus", "a.docx").Err);
        Assert.Contains("docxpdf: -o needs a value", Run("a.docx", "-o").Err);
        Assert.Equal(2, Run("-j", "0", "a.docx").Code);
        Assert.Contains("usage: docxpdf", Run("-j", "x", "a.docx").Err);
        (code, _, err) = Run(Directory.CreateTempSubdirectory().FullName);
        Assert.Equal((2, "No .docx files found.\n"), (code, err));

        Assert.Equal((0, "docxpdf 1.0.0\n"), (Run("--version").Code, Run("--version").Out));
        // Help text goes to standard error, not standard output.
        Assert.Contains("--fonts DIRS", Run("-h").Err);
    }
}
