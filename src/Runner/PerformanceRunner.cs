/*
 * Sends the same prompt Runs times through a streaming chat client built by
 * ChatRunner.CreateClient. Each run is timed from the request to its first content and to the end
 * of the stream, and its output token count comes from the stream's usage update. A table then
 * shows each run and the averages. An error in any run discards all results and prints only the
 * message.
 */
using System.Diagnostics;
using OpenAI.Chat;
using Spectre.Console;
using static Torritix.ModelManagement.Framework.CLI.DataObjects.Manifest;

namespace Torritix.ModelManagement.Framework.CLI.Runner
{
    /// <summary>
    /// Sends a fixed prompt to the model a few times, streaming, and measures the replies.
    /// </summary>
    public class PerformanceRunner
    {
        private const string Prompt = "Explain in three sentences what a neural processing unit does.";
        private const int Runs = 3;

        private readonly ModelEntry _model;
        private readonly ChatClient _client;

        public PerformanceRunner(ModelEntry model)
        {
            _model = model;
            _client = ChatRunner.CreateClient(model);
        }

        public async Task RunAsync()
        {
            // Holds one entry per completed run, in milliseconds, with the token count.
            var results = new List<(double FirstToken, double Total, int Tokens)>();

            try
            {
                await AnsiConsole.Status().StartAsync($"Measuring {Markup.Escape(_model.Model)}...", async ctx =>
                {
                    for (var run = 1; run <= Runs; run++)
                    {
                        ctx.Status($"Run {run} of {Runs}...");
                        var stopwatch = Stopwatch.StartNew();
                        // Stays null until an update carries content, so updates holding only role
                        // or usage data do not count as the first token.
                        double? firstToken = null;
                        var tokens = 0;

                        await foreach (var update in _client.CompleteChatStreamingAsync(new UserChatMessage(Prompt)))
                        {
                            if (firstToken == null && update.ContentUpdate.Count > 0)
                                firstToken = stopwatch.Elapsed.TotalMilliseconds;
                            // If the stream never sends usage, tokens stays 0 and the
                            // tokens-per-second column shows 0.0.
                            if (update.Usage != null)
                                tokens = update.Usage.OutputTokenCount;
                        }

                        // A run with no content falls back to its total time as the first-token
                        // time.
                        results.Add((firstToken ?? stopwatch.Elapsed.TotalMilliseconds, stopwatch.Elapsed.TotalMilliseconds, tokens));
                    }
                });
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]The runtime returned an error: {Markup.Escape(ex.Message)}[/]");
                return;
            }

            var table = new Table()
                .Border(TableBorder.Rounded)
                .BorderColor(Color.Grey37)
                .Title($"[bold]Performance of {Markup.Escape(_model.Model)} ({Markup.Escape(_model.Name)})[/]")
                .AddColumn("[bold]Run[/]")
                .AddColumn("[bold]Time to first token (ms)[/]")
                .AddColumn("[bold]Total time (ms)[/]")
                .AddColumn("[bold]Output tokens[/]")
                .AddColumn("[bold]Tokens per second[/]");

            for (var i = 0; i < results.Count; i++)
                AddRow(table, $"{i + 1}", results[i].FirstToken, results[i].Total, results[i].Tokens);
            // The average token count can be fractional. For example, 40, 41 and 41 average to
            // 40.67, shown as "40.7" by the 0.# format.
            AddRow(table, "[bold]Average[/]", results.Average(r => r.FirstToken), results.Average(r => r.Total), results.Average(r => r.Tokens));

            AnsiConsole.Write(table);
        }

        private static void AddRow(Table table, string label, double firstToken, double total, double tokens)
        {
            // Rate is tokens over total seconds. For example, 120 tokens in 2400 ms gives 120 /
            // 2.4 = 50.0. For the Average row this divides the mean tokens by the mean total,
            // which is not the mean of the per-run rates.
            table.AddRow(label, $"{firstToken:F1}", $"{total:F1}", $"{tokens:0.#}", $"{tokens / (total / 1000):F1}");
        }
    }
}
