using static Torritix.ModelManagement.Framework.CLI.DataObjects.Manifest;
using Spectre.Console;

namespace Torritix.ModelManagement.Framework.CLI.Helper;

/// <summary>
/// Both selectors return a model straight from the argument when it matches, otherwise prompt; null
/// means nothing installed to choose from.
/// </summary>
public static class ModelSelector
{
    /// <summary>
    /// Blocks on the console prompt.
    /// </summary>
    public static ModelEntry? SelectLLM(List<ModelEntry> models, string? modelArg = null)
    {
        // Filter for LLM models only and installed models
        var llms = models
            .Where(m => m.Type.Equals("LLM", StringComparison.OrdinalIgnoreCase)
                        && m.IsInstalled)
            .ToList();

        // If modelArg is provided, try to find the model by name (case-insensitive)
        if (!string.IsNullOrWhiteSpace(modelArg))
        {
            // Model is compared directly and so must be non-null, while Name is null-checked; the
            // first match in list order wins.
            var selectedModel = llms.FirstOrDefault(m => m.Model.Equals(modelArg, StringComparison.OrdinalIgnoreCase) || (m.Name?.Equals(modelArg, StringComparison.OrdinalIgnoreCase) ?? false));
            if (selectedModel != null)
            {
                return selectedModel;
            }
            else
            {
                AnsiConsole.MarkupLine($"[red]Model '{Markup.Escape(modelArg)}' not found or is not an installed LLM. Please select from below.[/]");
            }
        }

        // Cancel if no installed LLMs are available
        if (llms.Count == 0)
        {
            AnsiConsole.MarkupLine("[red]No installed LLM models available.[/]");
            return null;
        }

        // Lookup dictionary for formatted display
        var displayToLlm = llms.ToDictionary(
            m => $"[white]{Markup.Escape(m.Model)}[/] [grey37]({m.Hardware}, {m.Platform})[/]",
            m => m
        );

        // Prompt user to select a model
        var selection = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("Select an [bold]LLM[/] model to run: \n[grey]You can also interact with the OpenAI SDK using the endpoint: http://localhost:8553/v1/openai[/]")
                .PageSize(10)
                .AddChoices(displayToLlm.Keys)
        );

        // The prompt only offers dictionary keys, so this lookup cannot miss.
        return displayToLlm[selection];
    }

    public static ModelEntry? SelectModel(List<ModelEntry> models, string? modelArg = null)
    {
        // Reassigns the local only; the caller's list is left unfiltered.
        models = models
            .Where(m => m.IsInstalled)
            .ToList();

        // If modelArg is provided, try to find the model by name (case-insensitive)
        if (!string.IsNullOrWhiteSpace(modelArg))
        {
            var selectedModel = models.FirstOrDefault(m => m.Model.Equals(modelArg, StringComparison.OrdinalIgnoreCase) || (m.Name?.Equals(modelArg, StringComparison.OrdinalIgnoreCase) ?? false));
            if (selectedModel != null)
            {
                return selectedModel;
            }
            else
            {
                AnsiConsole.MarkupLine($"[red]Model '{Markup.Escape(modelArg)}' not found or is not an installed LLM. Please select from below.[/]");
            }
        }

        // Cancel if no installed LLMs are available
        if (models.Count == 0)
        {
            AnsiConsole.MarkupLine("[red]No installed LLM models available.[/]");
            return null;
        }

        // Lookup dictionary for formatted display
        var displayToModel = models.ToDictionary(
            m => $"[green]{Markup.Escape(m.Model)}[/] [grey37]({m.Hardware}, {m.Platform})[/]",
            m => m
        );

        // Prompt user to select a model
        var selection = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("Select an model:")
                .PageSize(10)
                .AddChoices(displayToModel.Keys)
        );

        return displayToModel[selection];
    }
}
