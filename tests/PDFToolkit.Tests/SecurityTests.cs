using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PDFToolkit.Services;

namespace PDFToolkit.Tests;

public class SecurityTests
{
    private static readonly string Dir = Directory.CreateTempSubdirectory("pdft-sec").FullName;

    /// <summary>A two-page PDF; encrypted with AES-256 when a password is given.</summary>
    private static string MakePdf(string name, string user = "", string owner = "")
    {
        var path = Path.Combine(Dir, name);
        using var doc = new PdfDocument();
        doc.AddPage();
        doc.AddPage();
        if (owner != "")
        {
            doc.SecuritySettings.UserPassword = user;
            doc.SecuritySettings.OwnerPassword = owner;
            doc.SecuritySettings.PermitPrint = false;
            doc.SecuritySettings.PermitExtractContent = false;
            doc.SecurityHandler.SetEncryptionToV5();
        }
        doc.Save(path);
        return path;
    }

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
        Assert.NotEqual(password, PdfSecurityService.GeneratePassword(16));
    }

    [Fact]
    public void InspectTellsPlainOwnerOnlyAndUserPasswordFiles()
    {
        var plain = PdfSecurityService.Inspect(MakePdf("plain.pdf"));
        Assert.False(plain.IsEncrypted);
        Assert.Equal(2, plain.PageCount);

        var ownerOnly = PdfSecurityService.Inspect(MakePdf("owner.pdf", owner: "perm"));
        Assert.True(ownerOnly.IsEncrypted);
        Assert.False(ownerOnly.NeedsOpenPassword);
        Assert.Equal(2, ownerOnly.PageCount);
        Assert.Equal(["printing", "copying"], ownerOnly.Restrictions.Take(2));

        var user = PdfSecurityService.Inspect(MakePdf("user.pdf", "open", "perm"));
        Assert.True(user.IsEncrypted);
        Assert.True(user.NeedsOpenPassword);

        var junk = Path.Combine(Dir, "junk.pdf");
        File.WriteAllText(junk, "not a pdf");
        Assert.False(PdfSecurityService.Inspect(junk).IsEncrypted);
    }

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
    }

    [Fact]
    public async Task ProtectEncryptsWithBothPasswordsAndTheChosenPermissions()
    {
        var staff = TestPdf.Staff();
        var dst = Path.Combine(Dir, "protected.pdf");
        var settings = new ProtectSettings { OpenPassword = "open", PermissionsPassword = "perm", Print = PrintPermission.LowQuality, AllowCopy = true };

        var result = await new PdfSecurityService().ProtectAsync(staff, dst, settings);

        Assert.True(result.Success, result.Error);
        Assert.True(PdfSecurityService.Inspect(dst).NeedsOpenPassword);
        using (var perm = PdfReader.Open(dst, "perm", PdfDocumentOpenMode.Modify))
        {
            var s = perm.SecuritySettings;
            Assert.Equal((true, false, true, false, false, false), (s.PermitPrint, s.PermitFullQualityPrint, s.PermitExtractContent,
                s.PermitModifyDocument, s.PermitAnnotations, s.PermitAssembleDocument));
        }
        var texts = TestPdf.Texts(dst, "open");
        Assert.Equal(5, texts.Length);
        Assert.All(texts, t => Assert.Contains(TestPdf.TrialMark, t));
    }

    [Fact]
    public async Task UnlockWithAWrongPasswordFailsAndWritesNothing()
    {
        var src = MakePdf("wrong.pdf", "open", "perm");
        var dst = Path.Combine(Dir, "wrong-out.pdf");

        var result = await new PdfSecurityService().UnlockAsync(src, dst, "nope");

        Assert.False(result.Success);
        Assert.Contains("Wrong password", result.Error);
        Assert.False(File.Exists(dst));
    }

    [Fact]
    public async Task UnlockOverTheSourceFile()
    {
        var src = MakePdf("inplace.pdf", owner: "perm");

        var result = await new PdfSecurityService().UnlockAsync(src, src, "");

        Assert.True(result.Success, result.Error);
        Assert.False(PdfSecurityService.Inspect(src).IsEncrypted);
    }
}
