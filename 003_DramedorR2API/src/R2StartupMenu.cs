/*
 * Runs a console menu where an operator can inspect and install FTP updates before the program
 * starts. RunAsync loops, reads one trimmed line per pass and hands the choice to helpers. Both
 * helpers check IsConfigured first, and they print any exception message instead of throwing, so a
 * failed check or download returns to the menu. Only a successfully scheduled update ends the loop
 * with true. IsInteractiveConsole tells the caller whether the menu can be shown at all.
 */
using Dramedor.Updates;

namespace Dramedor.R2API
{
    internal static class R2StartupMenu
    {
        /// <summary>
        /// True only when the process runs interactively and neither standard input nor standard
        /// output is redirected, so a prompt can be both shown and answered.
        /// </summary>
        public static bool IsInteractiveConsole()
            => Environment.UserInteractive
                && !Console.IsInputRedirected
                && !Console.IsOutputRedirected;

        /// <summary>
        /// Shows the menu until the operator picks an option. Returns true only when an update was
        /// downloaded and scheduled, so the caller restarts instead of starting the service.
        /// Returns false for option 4 and at end of input.
        /// </summary>
        public static async Task<bool> RunAsync(
            FtpApplicationUpdater updater,
            CancellationToken cancellationToken)
        {
            while (true)
            {
                // The token is checked once per pass, before the menu is redrawn, so a
                // cancellation during ReadLine is not noticed until that call returns.
                cancellationToken.ThrowIfCancellationRequested();

                Console.WriteLine();
                Console.WriteLine("Dramedor R2API");
                Console.WriteLine("1. Sprawdź konfigurację aktualizacji");
                Console.WriteLine("2. Sprawdź aktualizacje");
                Console.WriteLine("3. Pobierz i zainstaluj aktualizację");
                Console.WriteLine("4. Uruchom");
                Console.Write("Wybierz opcję: ");

                // ReadLine returns null at end of input. No option can be read any more, so the null
                // starts the program like option 4, as it starts when the input is redirected.
                switch (Console.ReadLine()?.Trim())
                {
                    case "1":
                        Console.WriteLine(updater.IsConfigured
                            ? "Aktualizacje FTP są skonfigurowane."
                            : "Aktualizacje FTP nie są skonfigurowane.");
                        break;

                    case "2":
                        await ShowUpdateAsync(updater, cancellationToken);
                        break;

                    case "3":
                        // A false result, whether the updater is not configured or the download
                        // failed, redraws the menu instead of starting the program.
                        if (await ScheduleUpdateAsync(updater, cancellationToken))
                            return true;

                        break;

                    case "4":
                    case null:
                        return false;
                    default:
                        Console.WriteLine("Wybierz opcję od 1 do 4.");
                        break;
                }
            }
        }

        private static async Task ShowUpdateAsync(
            FtpApplicationUpdater updater,
            CancellationToken cancellationToken)
        {
            // The FTP call is skipped entirely when the updater reports no configuration.
            if (!updater.IsConfigured)
            {
                Console.WriteLine("Aktualizacje FTP nie są skonfigurowane.");
                return;
            }

            // Any failure, including cancellation of the token, is reported by its message only,
            // and the menu continues.
            try
            {
                Version availableVersion = await updater.GetAvailableVersionAsync(cancellationToken);
                Console.WriteLine($"Zainstalowana wersja: {updater.CurrentVersion}. Dostępna wersja: {availableVersion}.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Nie można sprawdzić aktualizacji: " + ex.Message);
            }
        }

        private static async Task<bool> ScheduleUpdateAsync(
            FtpApplicationUpdater updater,
            CancellationToken cancellationToken)
        {
            if (!updater.IsConfigured)
            {
                Console.WriteLine("Aktualizacje FTP nie są skonfigurowane.");
                return false;
            }

            try
            {
                // The true result and the restart message hand the restart to the caller of
                // RunAsync.
                await updater.ScheduleUpdateAsync(cancellationToken);
                Console.WriteLine("Aktualizacja została pobrana. Aplikacja zostanie uruchomiona ponownie.");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Nie można zainstalować aktualizacji: " + ex.Message);
                return false;
            }
        }
    }
}
