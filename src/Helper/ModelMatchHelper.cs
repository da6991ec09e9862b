/*
 * Marks manifest models as installed by asking the runtime's OpenAI-compatible models endpoint
 * which model ids it serves. UpdateInstalledFlagsAsync runs inside a console status spinner and
 * tries up to three times. A model is flagged only when its Name matches a returned id and its
 * Platform matches the current machine architecture. Flags are only ever set to true, so entries
 * flagged earlier stay flagged.
 */
using static Torritix.ModelManagement.Framework.CLI.DataObjects.Manifest;
using OpenAI;
using OpenAI.Models;
using Spectre.Console;
using System;
using System.ClientModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace Torritix.ModelManagement.Framework.CLI.Helper;

public class ModelMatchHelper
{
    private readonly OpenAIModelClient _client;

    // Allow DI or test override of the client
    public ModelMatchHelper(OpenAIModelClient? client = null)
    {
        // When no client is injected, the default client points at Constants.RuntimeEndpoint.
        _client = client ?? CreateClient();
    }

    public async Task UpdateInstalledFlagsAsync(List<ModelEntry> allModels)
    {
        await AnsiConsole.Status().StartAsync("Fetching installed models...", async ctx =>
        {
            int attempt = 1;
            while (attempt <= 3)
            {
                try
                {
                    ctx.Status($"Attempt {attempt} of 3...");
                    ctx.Spinner(Spinner.Known.Dots);
                    ctx.SpinnerStyle(Style.Parse("cyan"));

                    var modelsResponse = await _client.GetModelsAsync();
                    var installed = modelsResponse?.Value;
                    // An empty or null response ends the method at once without retrying, and it
                    // leaves every flag unchanged.
                    if (installed == null || installed.Count == 0)
                    {
                        AnsiConsole.MarkupLine("[yellow]No installed model data returned.[/]");
                        return;
                    }

                    // Ids go into a case-insensitive set, so a model named "Phi" matches a
                    // returned id "phi".
                    var installedIds = new HashSet<string>(installed.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
                    var platformArch = PlatformIdentifier.GetArchitecture();

                    foreach (var model in allModels)
                    {
                        if (installedIds.Contains(model.Name) && model.Platform.Equals(platformArch, StringComparison.OrdinalIgnoreCase))
                        {
                            model.IsInstalled = true;
                        }
                    }
                    return;
                }
                catch (Exception ex) when (attempt < 3)  // don't terminate the loop if an exception is thrown so it will retry
                {
                    AnsiConsole.MarkupLine($"[yellow]Attempt {attempt} failed: {Markup.Escape(ex.Message)}[/]\n");
                    // The back-off grows with each attempt: 1 s after the first failure and 2 s
                    // after the second.
                    await Task.Delay(1000 * attempt);
                }
                catch (Exception ex)
                {
                    // Reached only by a third-attempt exception, because the filter above passes
                    // only attempts 1 and 2. This ends the method without setting any flags.
                    AnsiConsole.MarkupLine($"[red]Unexpected error: {Markup.Escape(ex.Message)}[/]\n");
                    return;
                }

                attempt++;
            }

            AnsiConsole.MarkupLine("[red]All retry attempts failed. Could not update installed model flags.[/]");
        });
    }

    private static OpenAIModelClient CreateClient()
    {
        return new OpenAIModelClient(
            new ApiKeyCredential("tallavo"),
            new OpenAIClientOptions { Endpoint = new Uri(Constants.RuntimeEndpoint) }
        );
    }
}
