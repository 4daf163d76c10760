/*
 * Downloads a version number or a zip update package over HTTP(S) or FTP and installs the package
 * by handing off to a batch script. GetAvailableVersionAsync and CurrentVersion supply the
 * versions to compare. ScheduleUpdateAsync downloads into a fresh temp folder, extracts into a
 * staging folder and starts the script. The script waits for this process to exit, copies the
 * staged files over the application folder and restarts the app, so the application must exit
 * after scheduling.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace Dramedor.Updates;

public sealed class FtpApplicationUpdater(FtpUpdateOptions options, string applicationName)
{
    /// <summary>
    /// Shared by all instances so connections are reused rather than creating one client per
    /// updater.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    /// <summary>
    /// False with the default empty options, since an empty string is not an absolute URI; both
    /// URLs must also use http, https or ftp.
    /// </summary>
    public bool IsConfigured => Uri.TryCreate(options.VersionUrl, UriKind.Absolute, out Uri? versionUri) &&
                                Uri.TryCreate(options.PackageUrl, UriKind.Absolute, out Uri? packageUri) &&
                                IsSupportedScheme(versionUri.Scheme) &&
                                IsSupportedScheme(packageUri.Scheme);

    /// <summary>
    /// Falls back to 0.0 when there is no entry assembly or version, so a remote 1.0 compares as
    /// newer.
    /// </summary>
    public Version CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

    public async Task<Version?> GetAvailableVersionAsync(CancellationToken cancellationToken)
    {
        EnsureConfigured();
        string versionText = await DownloadTextAsync(new Uri(options.VersionUrl), cancellationToken);

        // Trim drops surrounding whitespace such as a trailing newline; Version.TryParse needs two
        // to four parts, so "1.2.3" parses but "7" is rejected.
        if (!Version.TryParse(versionText.Trim(), out Version? remoteVersion))
            throw new InvalidOperationException("Plik wersji musi zawierać numer w formacie np. 1.2.3.");

        return remoteVersion;
    }

    public async Task ScheduleUpdateAsync(CancellationToken cancellationToken)
    {
        EnsureConfigured();

        // A new GUID folder for each call keeps repeated or overlapping updates from sharing
        // files.
        string workingDirectory = Path.Combine(
            Path.GetTempPath(),
            "Dramedor",
            "Updates",
            applicationName,
            Guid.NewGuid().ToString("N"));
        string packagePath = Path.Combine(workingDirectory, "package.zip");
        string stagingPath = Path.Combine(workingDirectory, "files");

        Directory.CreateDirectory(workingDirectory);
        await DownloadFileAsync(new Uri(options.PackageUrl), packagePath, cancellationToken);
        ExtractPackage(packagePath, stagingPath);
        // Returns once the script has started; the copy itself waits until this process exits.
        StartReplacementScript(stagingPath);
    }

    private void EnsureConfigured()
    {
        if (!IsConfigured)
            throw new InvalidOperationException("Ustaw Update:VersionUrl i Update:PackageUrl na adresy HTTP(S) lub FTP.");
    }

    private async Task<string> DownloadTextAsync(Uri uri, CancellationToken cancellationToken)
    {
        if (IsHttpScheme(uri.Scheme))
            return await HttpClient.GetStringAsync(uri, cancellationToken);

        using FtpWebResponse response = await GetFtpResponseAsync(uri, cancellationToken);
        using StreamReader reader = new(response.GetResponseStream());
        return await reader.ReadToEndAsync(cancellationToken);
    }

    private async Task DownloadFileAsync(Uri uri, string destination, CancellationToken cancellationToken)
    {
        // Created before downloading, so a failed download leaves a partial or empty file in the
        // working folder.
        await using FileStream target = File.Create(destination);

        // Headers-read mode streams the body to disk instead of buffering the whole package; a
        // non-success status throws before anything is copied.
        if (IsHttpScheme(uri.Scheme))
        {
            using HttpResponseMessage response = await HttpClient.GetAsync(
                uri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();
            await response.Content.CopyToAsync(target, cancellationToken);
            return;
        }

        using FtpWebResponse ftpResponse = await GetFtpResponseAsync(uri, cancellationToken);
        await using Stream source = ftpResponse.GetResponseStream();
        await source.CopyToAsync(target, cancellationToken);
    }

    private async Task<FtpWebResponse> GetFtpResponseAsync(Uri uri, CancellationToken cancellationToken)
    {
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
        request.Method = WebRequestMethods.Ftp.DownloadFile;
        // A null or empty Username falls back to an anonymous FTP login; otherwise the configured
        // pair is sent as is.
        request.Credentials = string.IsNullOrEmpty(options.Username)
            ? new NetworkCredential("anonymous", "anonymous@vendor.example")
            : new NetworkCredential(options.Username, options.Password);
        // Binary mode keeps the zip bytes unchanged in transfer.
        request.UseBinary = true;
        request.EnableSsl = options.EnableSsl;
        // GetResponseAsync takes no token, so WaitAsync lets cancellation end the await.
        return (FtpWebResponse)await request.GetResponseAsync().WaitAsync(cancellationToken);
    }

    private static bool IsSupportedScheme(string scheme) =>
        IsHttpScheme(scheme) || scheme == Uri.UriSchemeFtp;

    private static bool IsHttpScheme(string scheme) =>
        scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps;

    private static void ExtractPackage(string packagePath, string stagingPath)
    {
        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        // The trailing separator means only paths inside staging pass the prefix test: a sibling
        // such as "files2" fails, and an entry "../x.dll" resolves to the working folder and
        // throws.
        string fullStagingPath = Path.GetFullPath(stagingPath) + Path.DirectorySeparatorChar;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string destination = Path.GetFullPath(Path.Combine(stagingPath, entry.FullName));
            if (!destination.StartsWith(fullStagingPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Paczka aktualizacji zawiera nieprawidłową ścieżkę.");

            // Entries with an empty Name are directory entries, whose full name ends in a slash.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destination);
            }
            else
            {
                // Archives need not list parent directories, so each file entry creates its own.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
            }
        }

        // A package with no entries, or with only directories, counts as empty.
        if (!Directory.EnumerateFiles(stagingPath, "*", SearchOption.AllDirectories).Any())
            throw new InvalidOperationException("Paczka aktualizacji jest pusta.");
    }

    private void StartReplacementScript(string stagingPath)
    {
        Process current = Process.GetCurrentProcess();
        string executablePath = Environment.ProcessPath
                                ?? throw new InvalidOperationException("Nie można ustalić ścieżki aplikacji.");
        // The script sits beside the staging folder, in the per-update working directory.
        string scriptPath = Path.Combine(Path.GetDirectoryName(stagingPath)!, "install-update.cmd");
        // Trimmed because a trailing backslash before the closing quote in the robocopy line would
        // be read as an escaped quote.
        string sourcePath = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Robocopy skips these names, so the installed copies of the settings and license files
        // survive an update.
        const string preservedFiles = " /XF appsettings.json appsettings.*.json license.json";
        // The script is written as UTF-8 (Encoding.Default), so it switches cmd to UTF-8 before the
        // lines that hold paths; cmd would otherwise read them in the OEM code page.
        string script = string.Join(Environment.NewLine,
            "@echo off",
            "chcp 65001 >nul",
            ":wait",
            $"tasklist /FI \"PID eq {current.Id}\" /NH | findstr /R \"\\<{current.Id}\\>\" >nul",
            "if not errorlevel 1 (timeout /t 1 /nobreak >nul & goto wait)",
            $"robocopy \"{stagingPath}\" \"{sourcePath}\" /E /NFL /NDL /NJH /NJS /NP{preservedFiles}",
            $"start \"\" \"{executablePath}\"",
            "del \"%~f0\"");
        // The script checks once a second whether tasklist still lists this PID; findstr's word
        // bounds stop PID 12 from matching 123. It then copies staging into the app folder
        // including subfolders with /E, restarts the executable and deletes itself through %~f0.
        File.WriteAllText(scriptPath, script, Encoding.Default);
        // UseShellExecute lets a .cmd path start directly, and Hidden keeps its console window out
        // of sight.
        Process.Start(new ProcessStartInfo(scriptPath)
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }
}
