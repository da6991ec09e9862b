/*
 * Reports whether the model runtime at the configured endpoint answers, by requesting its model
 * list through an OpenAI model client. An error response or any exception counts as not alive.
 */
using Torritix.ModelManagement.Framework.CLI.Interfaces;
using OpenAI.Models;
using System.ClientModel;


namespace Torritix.ModelManagement.Framework.CLI.Helper
{
    public class HealthCheck : IHealthCheck
    {
        /// <summary>
        /// The client lives in a static field, so each constructor call replaces the client used by
        /// every HealthCheck instance; without an argument, a fresh default client is built.
        /// </summary>
        private static OpenAIModelClient _client = CreateClient();

        public HealthCheck(OpenAIModelClient? client = null)
        {
            if (client is not null)
                _client = client;
            else
                _client = CreateClient();
        }

        public async Task<bool> IsAliveAsync()
        {
            try
            {
                var modelsResponse = await _client.GetModelsAsync();
                return !modelsResponse.GetRawResponse().IsError;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        private static OpenAIModelClient CreateClient()
        {
            return new(
                    credential: new("tallavo"),
                    options: new()
                    {
                        Endpoint = new Uri(Constants.RuntimeEndpoint)
                    }
                );
        }

    }
}
