/*
 * Streams an HTTP download to disk behind a Spectre progress bar and extracts zip archives.
 * BaseInstaller downloads the core zip into its temp folder and then extracts it into the same
 * folder.
 */
using System.IO.Compression;
using Spectre.Console;

namespace Torritix.ModelManagement.Framework.CLI.Services
{
    public static class FileDownloaderExtractor
    {
        /// <summary>
        /// Downloads the file with a progress bar; an error status throws HttpRequestException.
        /// </summary>
        public static async Task DownloadFileAsync(string url, string destinationPath)
        {
            using var httpClient = new HttpClient();
            // ResponseHeadersRead returns once the headers arrive, so the body is read in chunks
            // below rather than buffered whole in memory, and the bar advances per chunk.
            using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            await AnsiConsole.Progress().StartAsync(async ctx =>
            {
                // When the server sends no length, the bar's maximum is 1 and the first chunk
                // overshoots it.
                var task = ctx.AddTask($"Downloading {Markup.Escape(Path.GetFileName(destinationPath))}", maxValue: response.Content.Headers.ContentLength ?? 1);
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(destinationPath);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    task.Increment(read);
                }
                // Setting Value to MaxValue makes the bar finish at 100% whether or not the length
                // was known.
                task.Value = task.MaxValue;
            });
        }

        public static void ExtractZip(string zipPath, string destinationDirectory) =>
            ZipFile.ExtractToDirectory(zipPath, destinationDirectory, overwriteFiles: true);
    }
}
