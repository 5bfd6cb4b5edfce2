/*
 * Tests drive MailsC end to end: each test writes a Windows-1250 mail.txt into a fresh temporary
 * folder, runs the program, then checks mail.out, mail.log and the mail the local server captured.
 * xUnit builds a new instance for each test, so the field initializers give every test its own
 * folder and server, and Dispose removes both afterwards. Start and Finish are separate so a test
 * can act on a process that is still running; Run joins them for the plain case.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using netDumbster.smtp;
using Xunit;

namespace MailsC.Tests;

// Each test starts the built MailsC.exe under mono, as the calling program does, with a
// temporary folder, and reads what it leaves there; the SMTP server is netDumbster on loopback.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Single throws unless exactly one "MailsC.exe" metadata entry exists, which fails every test
    /// as soon as the type initializes.
    /// </summary>
    static readonly string Exe = typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "MailsC.exe").Value!;
    /// <summary>
    /// The trailing slash lets file names be appended by plain concatenation throughout.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("mailsc").FullName + "/";
    readonly SimpleSmtpServer server = SimpleSmtpServer.Start();

    /// <summary>
    /// Without this provider, Encoding.GetEncoding("Windows-1250") in WriteMail throws on .NET
    /// Core.
    /// </summary>
    static ProgramTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Port is a string so a test can pass text that is not a number; null uses the server's real
    /// port. The body comes last because it is params.
    /// </summary>
    void WriteMail(string recipients = "a@example.com", string attachments = "", string ssl = "0", string? port = null, params string[] body)
    {
        string[] lines = ["MailsC", "smtpuser", "tajneHaslo", port ?? server.Configuration.Port.ToString(), "127.0.0.1",
            "nadawca@example.com", recipients, "Zażółć gęślą jaźń", "1234567890", attachments, ssl, .. body];
        File.WriteAllLines(dir + "mail.txt", lines, Encoding.GetEncoding("Windows-1250"));
    }

    static Process Start(string? folder, string workingDirectory = "")
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = workingDirectory };
        info.ArgumentList.Add(Exe);
        if (folder != null) info.ArgumentList.Add(folder);
        return Process.Start(info)!;
    }

    static string Finish(Process process, Task<string> output, string input = "")
    {
        // Closing standard input gives the child end-of-input instead of leaving it to block.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // After 60 seconds the child is killed and the test fails.
        if (!process.WaitForExit(60000))
        {
            Process.GetProcessById(process.Id).Kill();
            Assert.Fail("MailsC did not exit");
        }
        return output.Result;
    }

    static string Run(string? folder, string workingDirectory = "")
    {
        var process = Start(folder, workingDirectory);
        // Reading stdout starts before Finish waits, so a full output pipe cannot stall the child.
        return Finish(process, process.StandardOutput.ReadToEndAsync());
    }

    string Read(string name) => File.ReadAllText(dir + name);

    [Fact]
    public void SendsMailToEveryRecipientWithAttachment()
    {
        File.WriteAllText(dir + "zal.txt", "załącznik");
        // The empty entries between semicolons must be skipped; exactly two recipients are
        // expected.
        WriteMail("a@example.com;;b@example.com;", dir + "zal.txt", "0", null, "<p>ąćęłńóśźż</p>", "<p>Druga linia</p>");

        string console = Run(dir);

        // On success, mail.out holds only a single newline.
        Assert.Equal(Environment.NewLine, Read("mail.out"));
        var mail = Assert.Single(server.ReceivedEmail);
        Assert.Equal(["a@example.com", "b@example.com"], mail.ToAddresses.Select(a => a.Address));
        Assert.Equal("Zażółć gęślą jaźń", mail.Subject);
        Assert.Contains("content-type: text/html", mail.Data, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("<p>ąćęłńóśźż</p>", mail.MessageParts[0].BodyData);
        Assert.Contains("<p>Druga linia</p>", mail.MessageParts[0].BodyData);
        Assert.Contains("content-disposition: attachment; filename=zal.txt", mail.Data, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("smtpuser", console);
        Assert.DoesNotContain("tajneHaslo", console);
    }

    [Fact]
    public void FailedSendWritesErrorLineAndSendsNothing()
    {
        // A missing attachment file makes the send fail.
        WriteMail(attachments: dir + "brak.txt");

        Run(dir);

        Assert.StartsWith((char)2 + "5Błąd:", Read("mail.out"), StringComparison.Ordinal);
        Assert.Equal(0, server.ReceivedEmailCount);
    }

    [Fact]
    public void MissingMailTxtIsLoggedAndOldResultRemoved()
    {
        // A stale result is created first, so the assertion proves the program deletes it.
        File.WriteAllText(dir + "mail.out", "\n");

        Run(dir);

        Assert.Contains("brak pliku:" + dir + "mail.txt", Read("mail.log"));
        Assert.False(File.Exists(dir + "mail.out"));
    }

    [Fact]
    public void BadPortIsLoggedWithoutResult()
    {
        WriteMail(port: "dwa");

        Run(dir);

        Assert.Contains("Bład:", Read("mail.log"));
        Assert.False(File.Exists(dir + "mail.out"));
    }

    [Fact]
    public void NoArgumentLogsToFallbackFolder()
    {
        Run(null, dir);

        // Read prefixes dir, and the working directory is dir, so the literal Windows path is
        // resolved inside that folder.
        Assert.Contains("Brak parametrów,", Read(@"C:\Program Files (x86)\Vendor\mail.log"));
    }

    [Fact]
    public void DebugFileWaitsForEnter()
    {
        File.WriteAllText(dir + "mail.dbg", "");
        WriteMail();
        var process = Start(dir);
        var output = process.StandardOutput.ReadToEndAsync();

        // Still running after three seconds with nothing sent shows the program is waiting on
        // input; the newlines below let it continue.
        Assert.False(process.WaitForExit(3000));
        Assert.Equal(0, server.ReceivedEmailCount);
        Finish(process, output, "\n\n\n");
        Assert.Equal(1, server.ReceivedEmailCount);
    }

    // Only the exact text "1" turns SSL on; netDumbster offers no STARTTLS, so that send fails.
    [Fact]
    public void OnlyOneTurnsSslOn()
    {
        WriteMail(ssl: "1");
        Run(dir);
        Assert.StartsWith((char)2 + "5Błąd:", Read("mail.out"), StringComparison.Ordinal);
        Assert.Equal(0, server.ReceivedEmailCount);

        // WriteMail overwrites mail.txt and the server is reused, so a count of 1 means only this
        // second send arrived.
        WriteMail(ssl: "true");
        Run(dir);
        Assert.Equal(Environment.NewLine, Read("mail.out"));
        Assert.Equal(1, server.ReceivedEmailCount);
    }
}
