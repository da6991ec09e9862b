using System.ClientModel;
using System.Text;
using OpenAI;
using OpenAI.Chat;
using Spectre.Console;
using Torritix.ModelManagement.Framework.CLI.Helper;
using static Torritix.ModelManagement.Framework.CLI.DataObjects.Manifest;

namespace Torritix.ModelManagement.Framework.CLI.Runner
{
    /// <summary>
    /// Interactive chat with an installed model through the runtime's OpenAI-compatible endpoint.
    /// Every line is sent with the conversation so far, and the reply is streamed as it arrives.
    /// </summary>
    public class ChatRunner
    {
        private readonly ModelEntry _model;
        private readonly ChatClient _client;

        public ChatRunner(ModelEntry model)
        {
            _model = model;
            _client = CreateClient(model);
        }

        public async Task RunAsync(string? systemPrompt)
        {
            var history = new List<ChatMessage>();
            if (!string.IsNullOrWhiteSpace(systemPrompt))
                history.Add(new SystemChatMessage(systemPrompt));

            AnsiConsole.MarkupLine("[grey]Type a message and press Enter. Type exit to end the chat.[/]");

            while (true)
            {
                AnsiConsole.Markup("[bold blue]You:[/] ");
                var line = Console.ReadLine();
                if (line == null || line.Trim().Equals("exit", StringComparison.OrdinalIgnoreCase))
                    break;
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                history.Add(new UserChatMessage(line));
                try
                {
                    AnsiConsole.Markup($"[bold green]{Markup.Escape(_model.Model)}:[/] ");
                    var reply = new StringBuilder();
                    await foreach (var update in _client.CompleteChatStreamingAsync(history))
                    {
                        foreach (var part in update.ContentUpdate)
                        {
                            AnsiConsole.Write(part.Text);
                            reply.Append(part.Text);
                        }
                    }
                    AnsiConsole.WriteLine();
                    history.Add(new AssistantChatMessage(reply.ToString()));
                }
                catch (Exception ex)
                {
                    // The unanswered line leaves the history, so the chat goes on as before it.
                    history.RemoveAt(history.Count - 1);
                    AnsiConsole.WriteLine();
                    AnsiConsole.MarkupLine($"[red]The runtime returned an error: {Markup.Escape(ex.Message)}[/]");
                }
            }
        }

        /// <summary>
        /// The model id is the entry's Name, the id that the runtime lists.
        /// </summary>
        internal static ChatClient CreateClient(ModelEntry model)
        {
            return new ChatClient(
                model.Name,
                new ApiKeyCredential("tallavo"),
                new OpenAIClientOptions { Endpoint = new Uri(Constants.RuntimeEndpoint) });
        }
    }
}
