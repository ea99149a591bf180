/*
 * Exercises PdfSecurityService end to end: password grading and generation, inspecting files for
 * encryption, unlocking with either password, protecting with chosen permissions, and stamping
 * trace text at the foot of each page. MakePdf builds the inputs with PdfSharp, plain or
 * encrypted, in one temp folder that the whole class shares. Results are read back with PdfSharp,
 * PdfPig and a rasteriser. Unlocked and protected outputs are also expected to carry
 * TestPdf.TrialMark on every page.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using UglyToad.PdfPig.Outline;
using PdfSharp.Pdf.IO;
using PDFToolkit.Services;

namespace PDFToolkit.Tests;

public class SecurityTests
{
    /// <summary>
    /// Created once when the class's statics initialise and shared by every test, so each test
    /// writes under file names of its own.
    /// </summary>
    private static readonly string Dir = Directory.CreateTempSubdirectory("pdft-sec").FullName;

    /// <summary>A two-page PDF with a bookmark to page 1 holding one to page 2; encrypted with
    /// AES-256 when a password is given.</summary>
    private static string MakePdf(string name, string user = "", string owner = "")
    {
        var path = Path.Combine(Dir, name);
        using var doc = new PdfDocument();
        // Page 1 gets an opened outline "Part" whose child "Sub" targets page 2; the unlock test
        // checks that this nesting and both targets survive.
        doc.Outlines.Add("Part", doc.AddPage(), true).Outlines.Add("Sub", doc.AddPage());
        // Only a non-empty owner password turns encryption on; a user password given alone leaves
        // the file plain.
        if (owner != "")
        {
            doc.SecuritySettings.UserPassword = user;
            doc.SecuritySettings.OwnerPassword = owner;
            // The owner-only check expects these two denials to come back as the first
            // restrictions Inspect reports, "printing" then "copying".
            doc.SecuritySettings.PermitPrint = false;
            doc.SecuritySettings.PermitExtractContent = false;
            doc.SecurityHandler.SetEncryptionToV5();
        }
        doc.Save(path);
        return path;
    }

    /// <summary>
    /// The cases climb from an empty password (grade 0) to a 16-character mix of cases, digits and
    /// a symbol (grade 4); the grading rules themselves live in PasswordStrength.
    /// </summary>
    [Theory]
    [InlineData("", 0)]
    [InlineData("abc", 1)]
    [InlineData("abcdefg1", 2)]
    [InlineData("Abcdefgh1234", 3)]
    [InlineData("Abcdefgh1234!xyz", 4)]
    public void PasswordStrengthGrades(string password, int expected)
    {
        Assert.Equal(expected, PdfSecurityService.PasswordStrength(password));
    }

    [Fact]
    public void GeneratedPasswordHasTheLengthAndAlphabet()
    {
        var password = PdfSecurityService.GeneratePassword(16);

        Assert.Equal(16, password.Length);
        Assert.All(password, c => Assert.True(char.IsAsciiLetterOrDigit(c) || "!@#$%&*?-_+=".Contains(c)));
        // A second draw must differ from the first, so a generator that returns a fixed string
        // fails here.
        Assert.NotEqual(password, PdfSecurityService.GeneratePassword(16));
    }

    [Fact]
    public void InspectTellsPlainOwnerOnlyAndUserPasswordFiles()
    {
        var plain = PdfSecurityService.Inspect(MakePdf("plain.pdf"));
        Assert.False(plain.IsEncrypted);
        Assert.Equal(2, plain.PageCount);

        // Owner password only: the file is encrypted, yet it opens without a password and its page
        // count can still be read.
        var ownerOnly = PdfSecurityService.Inspect(MakePdf("owner.pdf", owner: "perm"));
        Assert.True(ownerOnly.IsEncrypted);
        Assert.False(ownerOnly.NeedsOpenPassword);
        Assert.Equal(2, ownerOnly.PageCount);
        Assert.Equal(["printing", "copying"], ownerOnly.Restrictions.Take(2));

        var user = PdfSecurityService.Inspect(MakePdf("user.pdf", "open", "perm"));
        Assert.True(user.IsEncrypted);
        Assert.True(user.NeedsOpenPassword);

        // A file that is not a PDF must come back as not encrypted rather than throwing.
        var junk = Path.Combine(Dir, "junk.pdf");
        File.WriteAllText(junk, "not a pdf");
        Assert.False(PdfSecurityService.Inspect(junk).IsEncrypted);
    }

    /// <summary>
    /// Both the open (user) password and the permissions (owner) password must unlock the file into
    /// a plain copy that keeps two pages and the outline.
    /// </summary>
    [Theory]
    [InlineData("open")]
    [InlineData("perm")]
    public async Task UnlockWithTheOpenOrPermissionsPasswordWritesAPlainFile(string password)
    {
        var src = MakePdf($"lock-{password}.pdf", "open", "perm");
        var dst = Path.Combine(Dir, $"unlocked-{password}.pdf");

        var result = await new PdfSecurityService().UnlockAsync(src, dst, password);

        Assert.True(result.Success, result.Error);
        var info = PdfSecurityService.Inspect(dst);
        Assert.False(info.IsEncrypted);
        Assert.Equal(2, info.PageCount);
        Assert.All(TestPdf.Texts(dst), t => Assert.Contains(TestPdf.TrialMark, t));
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(dst);
        // Assert.Single fails on any extra root or child, so the outline must come through with
        // exactly one bookmark at each level.
        Assert.True(pdf.TryGetBookmarks(out var bookmarks));
        var part = Assert.IsType<DocumentBookmarkNode>(Assert.Single(bookmarks.Roots));
        var sub = Assert.IsType<DocumentBookmarkNode>(Assert.Single(part.Children));
        Assert.Equal(("Part", 1, "Sub", 2), (part.Title, part.PageNumber, sub.Title, sub.PageNumber));
    }

    [Fact]
    public async Task ProtectEncryptsWithBothPasswordsAndTheChosenPermissions()
    {
        var staff = TestPdf.Staff();
        var dst = Path.Combine(Dir, "protected.pdf");
        // Low-quality printing should set PermitPrint but not PermitFullQualityPrint, and
        // AllowCopy maps to PermitExtractContent; permissions left unset (modify, annotations,
        // assemble) must come out false.
        var settings = new ProtectSettings { OpenPassword = "open", PermissionsPassword = "perm", Print = PrintPermission.LowQuality, AllowCopy = true };

        var result = await new PdfSecurityService().ProtectAsync(staff, dst, settings);

        Assert.True(result.Success, result.Error);
        Assert.True(PdfSecurityService.Inspect(dst).NeedsOpenPassword);
        // Opening in Modify mode with the owner password exposes the stored permission flags.
        using (var perm = PdfReader.Open(dst, "perm", PdfDocumentOpenMode.Modify))
        {
            var s = perm.SecuritySettings;
            Assert.Equal((true, false, true, false, false, false), (s.PermitPrint, s.PermitFullQualityPrint, s.PermitExtractContent,
                s.PermitModifyDocument, s.PermitAnnotations, s.PermitAssembleDocument));
        }
        // The open password is needed to read the text; the staff file has 5 pages.
        var texts = TestPdf.Texts(dst, "open");
        Assert.Equal(5, texts.Length);
        Assert.All(texts, t => Assert.Contains(TestPdf.TrialMark, t));
    }

    /// <summary>
    /// Page 1 is 600 x 800 rotated 90, so it shows as 800 x 600 at 72 dpi. Page 2 is cropped to the
    /// box (100,200)-(400,600), so it shows as 300 x 400. The trace text must follow both the
    /// rotation and the crop box.
    /// </summary>
    [Fact]
    public async Task TraceTextRunsAlongTheFootOfThePageAsShown()
    {
        var src = Path.Combine(Dir, "trace.pdf");
        using (var doc = new PdfDocument())
        {
            var turned = doc.AddPage();
            turned.Width = XUnit.FromPoint(600); turned.Height = XUnit.FromPoint(800);
            turned.Rotate = 90;
            doc.AddPage().CropBox = new PdfRectangle(new XPoint(100, 200), new XPoint(400, 600));
            doc.Save(src);
        }
        var dst = Path.Combine(Dir, "trace-out.pdf");

        var result = await new PdfSecurityService().ProtectAsync(src, dst, new ProtectSettings { PermissionsPassword = "perm", TraceText = "TRACE 0042" });

        Assert.True(result.Success, result.Error);
        foreach (var (page, width, height) in new[] { (0, 800, 600), (1, 300, 400) })
        {
            using var shown = PDFtoImage.Conversion.ToImage(File.ReadAllBytes(dst), page, options: new PDFtoImage.RenderOptions(Dpi: 72));
            Assert.Equal((width, height), (shown.Width, shown.Height));
            // Grey text in the bottom 20 pt, centred; the trial mark is red and at the top.
            var (minX, minY, maxX, maxY) = TestPdf.Bounds(shown, c => c.Red < 220 && Math.Abs(c.Red - c.Green) < 12 && Math.Abs(c.Green - c.Blue) < 12);
            Assert.InRange(minY, height - 20, height);
            Assert.InRange(maxY, height - 20, height);
            Assert.InRange((minX + maxX) / 2.0, width / 2.0 - 3, width / 2.0 + 3);
        }
    }

    [Fact]
    public async Task UnlockWithAWrongPasswordFailsAndWritesNothing()
    {
        var src = MakePdf("wrong.pdf", "open", "perm");
        var dst = Path.Combine(Dir, "wrong-out.pdf");

        // A password that matches neither must fail with "Wrong password" and leave no file at the
        // destination.
        var result = await new PdfSecurityService().UnlockAsync(src, dst, "nope");

        Assert.False(result.Success);
        Assert.Contains("Wrong password", result.Error);
        Assert.False(File.Exists(dst));
    }

    [Fact]
    public async Task UnlockOverTheSourceFile()
    {
        // Source and destination are the same path, so the result must read as a plain file after
        // it is written over the file it came from.
        var src = MakePdf("inplace.pdf", owner: "perm");

        var result = await new PdfSecurityService().UnlockAsync(src, src, "");

        Assert.True(result.Success, result.Error);
        Assert.False(PdfSecurityService.Inspect(src).IsEncrypted);
    }
}
