// Stand-in for the GraphQL.Client packages (GraphQL.Client, GraphQL.Client.Serializer.Newtonsoft),
// which the NuGet registry here does not serve: only the members xmltoShopify calls.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Serializer.Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GraphQL
{
    public class GraphQLRequest
    {
        public GraphQLRequest() { }
        public GraphQLRequest(string query) { Query = query; }
        public string Query { get; set; }
        public object Variables { get; set; }
    }

    public class GraphQLError
    {
        public string Message { get; set; }
    }

    public class GraphQLResponse<T>
    {
        public T Data { get; set; }
        public GraphQLError[] Errors { get; set; }
    }
}

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer
    {
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClient
    {
        private readonly string endpoint;

        public HttpClient HttpClient { get; } = new HttpClient();

        /// <summary>
        /// GRAPHQL_ENDPOINT, when set, points every request at this machine instead of the store.
        /// </summary>
        public GraphQLHttpClient(string endpoint, NewtonsoftJsonSerializer serializer)
        {
            this.endpoint = Environment.GetEnvironmentVariable("GRAPHQL_ENDPOINT") ?? endpoint;
        }

        public Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default)
        {
            return SendAsync<T>(request, cancellationToken);
        }

        public Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default)
        {
            return SendAsync<T>(request, cancellationToken);
        }

        private async Task<GraphQLResponse<T>> SendAsync<T>(GraphQLRequest request, CancellationToken cancellationToken)
        {
            string body = JsonConvert.SerializeObject(new { query = request.Query, variables = request.Variables });
            var answer = await HttpClient.PostAsync(endpoint, new StringContent(body, Encoding.UTF8, "application/json"), cancellationToken);
            answer.EnsureSuccessStatusCode();
            JObject json = JObject.Parse(await answer.Content.ReadAsStringAsync());
            // Data is read with Newtonsoft.Json as T; for dynamic it is a JObject of JSON tokens.
            return new GraphQLResponse<T>
            {
                Data = json["data"] is JObject d ? d.ToObject<T>() : default,
                Errors = json["errors"]?.ToObject<GraphQLError[]>()
            };
        }
    }
}
