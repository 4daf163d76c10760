/*
 * A console menu lets the operator manage stored secrets, check for an update, install one, or
 * carry on with startup. The public entry points wrap one private loop that takes an ISecretStore;
 * the public overloads supply a new WindowsSecretStore for it. Each choice goes to a helper that
 * writes Polish prompts and results to the console and then comes back to the loop. The loop
 * returns true only after an update was downloaded and scheduled without error, so the caller can
 * tell whether startup should go on. Secret values are typed key by key and are not echoed.
 */
using Dramedor.Connector.Services;
using Dramedor.Updates;

namespace Dramedor.Connector.Configuration;

/// <summary>Interactive first-start menu shown before Connector services start.</summary>
public static class ConnectorStartupMenu
{
    /// <summary>Indicates whether the current process is attached to an interactive terminal.</summary>
    public static bool IsInteractiveConsole()
    {
        // All three conditions must hold, because the menu writes prompts to the console and reads
        // both whole lines and raw key presses from it.
        return Environment.UserInteractive &&
               !Console.IsInputRedirected &&
               !Console.IsOutputRedirected;
    }

    /// <summary>Runs the startup menu.</summary>
    public static Task RunAsync(CancellationToken cancellationToken)
    {
        // No updater is passed, so options 2 and 3 only report that updates are not configured.
        // The discarded boolean is therefore always false here.
        return RunWithUpdateAsync(null, cancellationToken);
    }

    /// <summary>Runs the startup menu with update support.</summary>
    public static async Task<bool> RunWithUpdateAsync(
        FtpApplicationUpdater? updater,
        CancellationToken cancellationToken)
    {
        // One WindowsSecretStore is created per call and used for the whole menu session.
        return await RunWithUpdateAsync(updater, new WindowsSecretStore(), cancellationToken);
    }

    /// <summary>
    /// Returns true when an update was scheduled and the process should stop instead of starting,
    /// and false for option 4 or at end of input.
    /// </summary>
    private static async Task<bool> RunWithUpdateAsync(
        FtpApplicationUpdater? updater,
        ISecretStore secretStore,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            // Cancellation is checked only at the start of each pass. A ReadLine that is already
            // waiting for input is not interrupted by the token.
            cancellationToken.ThrowIfCancellationRequested();
            Console.WriteLine();
            Console.WriteLine("Dramedor Connector");
            Console.WriteLine("1. Zarządzaj sekretami");
            Console.WriteLine("2. Sprawdź aktualizacje");
            Console.WriteLine("3. Pobierz i zainstaluj aktualizację");
            Console.WriteLine("4. Uruchom");
            Console.Write("Wybierz opcję: ");
            // ReadLine returns null at end of input; no option can be read any more, so null starts
            // the Connector like option 4.
            var choice = Console.ReadLine()?.Trim();
            switch (choice)
            {
                case "1":
                    ManageSecretsFromConsole(secretStore);
                    break;
                case "2":
                    await ShowUpdateAsync(updater, cancellationToken);
                    break;
                case "3":
                    // A missing or unconfigured updater, or a failed download, makes the helper
                    // return false, and the menu is shown again.
                    if (await ScheduleUpdateAsync(updater, cancellationToken))
                    {
                        return true;
                    }
                    break;
                case "4":
                case null:
                    return false;
                default:
                    Console.WriteLine("Wybierz opcję od 1 do 4.");
                    break;
            }

            await Task.Yield();
        }
    }

    private static async Task ShowUpdateAsync(FtpApplicationUpdater? updater, CancellationToken cancellationToken)
    {
        // The null-conditional comparison covers two cases: a null updater gives null, and null !=
        // true. So a missing updater and an unconfigured one both take this branch.
        if (updater?.IsConfigured != true)
        {
            Console.WriteLine("Aktualizacje FTP nie są skonfigurowane.");
            return;
        }

        try
        {
            var available = await updater.GetAvailableVersionAsync(cancellationToken);
            Console.WriteLine($"Zainstalowana wersja: {updater.CurrentVersion}. Dostępna wersja: {available}.");
        }
        catch (Exception exception)
        {
            // Every exception, cancellation included, is printed as one line and the menu
            // continues. The token is checked again at the top of the next pass.
            Console.WriteLine("Nie można sprawdzić aktualizacji: " + exception.Message);
        }
    }

    private static async Task<bool> ScheduleUpdateAsync(FtpApplicationUpdater? updater, CancellationToken cancellationToken)
    {
        if (updater?.IsConfigured != true)
        {
            Console.WriteLine("Aktualizacje FTP nie są skonfigurowane.");
            return false;
        }

        try
        {
            await updater.ScheduleUpdateAsync(cancellationToken);
            Console.WriteLine("Aktualizacja została pobrana. Aplikacja zostanie uruchomiona ponownie.");
            return true;
        }
        catch (Exception exception)
        {
            // A failed download or scheduling is printed here and gives false, so the main menu
            // keeps running instead of stopping the process.
            Console.WriteLine("Nie można zainstalować aktualizacji: " + exception.Message);
            return false;
        }
    }

    private static void ManageSecretsFromConsole(ISecretStore secretStore)
    {
        while (true)
        {
            Console.WriteLine();
            Console.WriteLine("Sekrety");
            Console.WriteLine("1. Przeglądaj nazwy sekretów");
            Console.WriteLine("2. Dodaj lub zaktualizuj sekret");
            Console.WriteLine("3. Usuń sekret");
            Console.WriteLine("4. Wróć");
            Console.Write("Wybierz opcję: ");
            // At end of input this returns to the main menu. Its next ReadLine also yields null,
            // so the menu returns false.
            switch (Console.ReadLine()?.Trim())
            {
                case "1":
                    ShowSecretNames(secretStore);
                    break;
                case "2":
                    SetSecretFromConsole(secretStore);
                    break;
                case "3":
                    DeleteSecretFromConsole(secretStore);
                    break;
                case "4":
                case null:
                    return;
                default:
                    Console.WriteLine("Wybierz opcję od 1 do 4.");
                    break;
            }
        }
    }

    private static void ShowSecretNames(ISecretStore secretStore)
    {
        // Only names are fetched and printed; this method never reads secret values.
        var names = secretStore.GetNames();
        if (names.Count == 0)
        {
            Console.WriteLine("Brak zapisanych sekretów.");
            return;
        }

        Console.WriteLine("Zapisane sekrety:");
        foreach (var name in names)
        {
            Console.WriteLine("- " + name);
        }
    }

    private static void SetSecretFromConsole(ISecretStore secretStore)
    {
        Console.Write("Nazwa sekretu: ");
        var name = Console.ReadLine()?.Trim();
        Console.Write("Wartość sekretu: ");
        var value = ReadSecret();
        // A value made only of whitespace counts as empty and is rejected before the store is
        // called.
        if (string.IsNullOrWhiteSpace(value))
        {
            Console.WriteLine("Wartość sekretu nie może być pusta.");
            return;
        }

        try
        {
            // The name is not checked here, and a missing name becomes an empty string. Rejecting
            // names is left to the store: its ArgumentException is printed, and any other
            // exception leaves this method.
            secretStore.Set(name ?? string.Empty, value);
            Console.WriteLine($"Sekret '{name}' został zapisany.");
        }
        catch (ArgumentException exception)
        {
            Console.WriteLine("Nie zapisano sekretu: " + exception.Message);
        }
    }

    private static void DeleteSecretFromConsole(ISecretStore secretStore)
    {
        Console.Write("Nazwa sekretu do usunięcia: ");
        var name = Console.ReadLine()?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            Console.WriteLine("Nazwa sekretu jest wymagana.");
            return;
        }

        // The existence check ignores case, so typing "ApiKey" goes ahead when "apikey" is stored.
        // Delete then receives the name exactly as typed.
        if (!secretStore.GetNames().Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            Console.WriteLine($"Sekret '{name}' nie istnieje.");
            return;
        }

        Console.Write($"Usunąć sekret '{name}'? [Y/n]: ");
        var confirmation = Console.ReadLine()?.Trim();
        // Only a non-empty answer other than Y or y cancels. For example, "n" or "yes" cancel,
        // while Enter alone, "y" or end of input delete.
        if (!string.IsNullOrEmpty(confirmation) &&
            !string.Equals(confirmation, "Y", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("Usuwanie anulowane.");
            return;
        }

        secretStore.Delete(name);
        Console.WriteLine($"Sekret '{name}' został usunięty.");
    }

    private static string ReadSecret()
    {
        var characters = new List<char>();
        while (true)
        {
            // Passing true intercepts each key, so typed characters are not shown; Enter ends the
            // value and prints only a newline.
            var key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter)
            {
                Console.WriteLine();
                return new string(characters.ToArray());
            }

            // Backspace on an empty list falls through to the control check, where its control
            // character is ignored like other control keys. Typing a, b, Backspace, c, Enter
            // returns "ac".
            if (key.Key == ConsoleKey.Backspace && characters.Count > 0)
            {
                characters.RemoveAt(characters.Count - 1);
            }
            else if (!char.IsControl(key.KeyChar))
            {
                characters.Add(key.KeyChar);
            }
        }
    }
}
