/*
 * Tests two startup paths by redirecting the process-wide Console streams and restoring them in
 * finally blocks. Main run as a Windows service must stop with the missing-license message. The
 * startup menu must report unconfigured FTP updates, reject an out-of-range choice and return
 * false once option 4 is picked.
 */
using Dramedor.Updates;

namespace Dramedor.R2API.Tests;

public class ProgramTests
{
    [Fact]
    public async Task StopsWithTheLicenseMessageBeforeAnythingStarts()
    {
        var error = new StringWriter();
        var previous = Console.Error;
        Console.SetError(error);
        try
        {
            // As a service the program does not wait for a key before it exits.
            await Program.Main(["--windows-service"]);
        }
        finally
        {
            Console.SetError(previous);
        }

        Assert.StartsWith("Nie można uruchomić R2API: Nie znaleziono pliku licencji: ", error.ToString());
        Assert.Contains("license.json.", error.ToString());
    }

    [Fact]
    public async Task StartupMenuChecksConfigurationAndStartsOnOptionFour()
    {
        var output = new StringWriter();
        var (previousIn, previousOut) = (Console.In, Console.Out);
        // The script picks 1, 2 and 3, then 9, which is out of range, then 4, which ends the menu.
        Console.SetIn(new StringReader("1\n2\n3\n9\n4\n"));
        Console.SetOut(output);
        try
        {
            // Default FtpUpdateOptions carry no FTP settings, so each update option reports them
            // as not configured.
            var updater = new FtpApplicationUpdater(new FtpUpdateOptions(), "R2API");
            Assert.False(await R2StartupMenu.RunAsync(updater, CancellationToken.None));
        }
        finally
        {
            Console.SetIn(previousIn);
            Console.SetOut(previousOut);
        }

        var text = output.ToString();
        // Splitting on the message gives one more piece than there are occurrences, so this checks
        // it appeared three times.
        Assert.Equal(3, text.Split("Aktualizacje FTP nie są skonfigurowane.").Length - 1);
        Assert.Contains("Wybierz opcję od 1 do 4.", text);
    }
}
