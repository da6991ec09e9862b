/*
 * Keeps a local manifest file in step with a remote copy, then reports a changelog and
 * tool-version notices from it. UpdateManifest sends a HEAD request and compares the remote
 * Last-Modified header with the local file's write time. It downloads only when the file is
 * missing or older, and the download stamps the file with the remote timestamp so the next
 * comparison sees the two as equal. Replacing the file requires administrator rights, so a run
 * without them keeps the existing copy. Each failure inside the try falls back to loading the
 * local file.
 */
using Spectre.Console;
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using Torritix.ModelManagement.Framework.CLI.DataObjects;

[SupportedOSPlatform("windows")]
public static class ManifestUpdater
{
    private static readonly Version CurrentCliVersion =
          typeof(ManifestUpdater)
              .Assembly
              .GetName()
              .Version
          ?? new Version(1, 0, 0, 0);
    
    public static async Task<Manifest> UpdateManifest(string localPath)
    {
        // An environment variable, when set, replaces the built-in manifest address, so the source
        // can be changed without rebuilding.
        var remoteUrl = Environment.GetEnvironmentVariable("TALLAVO_MANIFEST_URL") ?? "https://updater.example/non_du/ClientService/endpointmgmt/tallavo/Manifest.json";

        using var httpClient = new HttpClient();

        try
        {
            using var headRequest = new HttpRequestMessage(HttpMethod.Head, remoteUrl);
            // Only the headers matter for the freshness check, so the response is read just up to
            // them; DownloadManifest fetches the body in a separate request.
            using var headResponse = await httpClient.SendAsync(headRequest, HttpCompletionOption.ResponseHeadersRead);

            if (!headResponse.IsSuccessStatusCode)
            {
                AnsiConsole.MarkupLine($"[red]Failed to fetch manifest: {headResponse.ReasonPhrase}[/]");
                return Manifest.LoadFromFile(localPath); // fallback
            }

            var remoteLastModified = headResponse.Content.Headers.LastModified;
            var needsUpdate = false;

            if (!File.Exists(localPath))
            {
                needsUpdate = true;
            }
            else
            {
                var localLastModified = File.GetLastWriteTimeUtc(localPath);

                // The comparison is strictly later because DownloadManifest copies the remote
                // Last-Modified onto the local file, so an unchanged remote copy compares equal
                // and is not fetched again. When the server sends no Last-Modified header, an
                // existing file is never replaced.
                if (remoteLastModified.HasValue && remoteLastModified.Value.UtcDateTime > localLastModified)
                {
                    needsUpdate = true;
                }
            }

            if (needsUpdate)
            {
                // Without administrator rights the update is skipped with a notice, and the run
                // continues on the old local copy.
                if (!IsAdministrator())
                {
                    AnsiConsole.MarkupLine("[yellow]Model data update required. Please run the command as an administrator to update the manifest.[/]");
                    return Manifest.LoadFromFile(localPath); // fallback
                }
                await DownloadManifest(httpClient, remoteUrl, localPath, remoteLastModified);
            }

            var manifest = Manifest.LoadFromFile(localPath);
            // needsUpdate is passed through so the "updated" message and the changelog appear only
            // after an actual download.
            ProcessManifest(manifest, needsUpdate);

            return manifest;
        }
        catch (Exception ex)
        {
            // Network, file and parse errors all end here. The message is escaped because Spectre
            // markup would otherwise read square brackets in it as tags.
            AnsiConsole.MarkupLine($"[red]Failed to update manifest: {Markup.Escape(ex.Message)}[/]");
            return Manifest.LoadFromFile(localPath); // fallback
        }
    }

    private static async Task DownloadManifest(HttpClient client, string url, string path, DateTimeOffset? lastModified)
    {
        var contentBytes = await client.GetByteArrayAsync(url);
        await File.WriteAllBytesAsync(path, contentBytes);

        if (lastModified.HasValue)
        {
            // Copying the remote timestamp is what lets the strict comparison in UpdateManifest
            // treat the two files as the same version on the next run.
            File.SetLastWriteTimeUtc(path, lastModified.Value.UtcDateTime);
        }
    }

    private static void ProcessManifest(Manifest manifest, bool updated = false)
    {
        try
        {
            if (updated)
            {
                AnsiConsole.MarkupLine($"[green]Manifest updated to the latest version.[/]");
                if (!string.IsNullOrWhiteSpace(manifest.ChangeLog))
                {
                    AnsiConsole.MarkupLine($"[purple]Changelog: {Markup.Escape(manifest.ChangeLog)}[/]");
                }
            }

            // Only major and minor are compared. For example, a manifest CliVersion of 2.0 against
            // a running 1.5 prints a red notice, 1.6 against 1.5 prints a yellow one, and 1.5.9
            // against 1.5.0 prints nothing. An empty or unparseable CliVersion is ignored.
            if (!string.IsNullOrWhiteSpace(manifest.CliVersion)
                && Version.TryParse(manifest.CliVersion, out var manifestVersion))
            {
                if (manifestVersion.Major > CurrentCliVersion.Major)
                {
                    // Shown as major.minor.build, dropping the revision part of the assembly
                    // version.
                    var currentSemVer = $"{CurrentCliVersion.Major}.{CurrentCliVersion.Minor}.{CurrentCliVersion.Build}";
                    AnsiConsole.MarkupLine(
                        $"[red]Your CLI version {currentSemVer} is outdated. Please update your TALLAVO CLI to {manifestVersion}.[/]"
                    );
                }
                else if (manifestVersion.Major == CurrentCliVersion.Major
                      && manifestVersion.Minor > CurrentCliVersion.Minor)
                {
                    var currentSemVer = $"{CurrentCliVersion.Major}.{CurrentCliVersion.Minor}.{CurrentCliVersion.Build}";
                    AnsiConsole.MarkupLine(
                        $"[yellow]Your CLI version {currentSemVer} is outdated. Please update your TALLAVO CLI to {manifestVersion}.[/]"
                    );
                }
                // else: CLI version is up to date; no message needed.
            }
        }
        catch (Exception ex)
        {
            // Errors are reported but not rethrown, so UpdateManifest still returns the manifest
            // it loaded.
            AnsiConsole.MarkupLine($"[red]Failed to process manifest: {Markup.Escape(ex.Message)}[/]");
        }
    }

    private static bool IsAdministrator()
    {
        // On Windows the check asks whether the current token holds the built-in Administrators
        // role; otherwise a user id of 0 counts as administrator.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        return getuid() == 0;
    }

    [DllImport("libc", EntryPoint = "getuid")]
    private static extern uint getuid();
}
