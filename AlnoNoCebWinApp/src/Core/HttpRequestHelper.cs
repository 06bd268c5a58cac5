/*
 * Calls the platform's HTTP endpoints: a POST login whose result carries a token and company
 * config, then a GET health check, a GET message fetch and a POST message update, each sending
 * ClientParam.Token in the Authorization header. Every URL is rebuilt on each access from the
 * PlatformUrl of ClientParam.RunConfig. Each call creates and disposes its own HttpClient. Each
 * reply body is read as text and deserialized into a WebApiResult wrapper, with field names
 * matched case-insensitively.
 */
using AlnoNo.Ceb.WinApp.Dto;
using System.Text.Json;

namespace AlnoNo.Ceb.WinApp.Core
{
    internal class HttpRequestHelper
    {
        /// <summary>
        /// Evaluated on every use, so a config loaded later changes later URLs; with RunConfig
        /// null, a fresh ClientConfig supplies its default prefix. Names are appended directly, so
        /// the prefix must end in '/', e.g. prefix + "validate".
        /// </summary>
        static string BaseUrl => (ClientParam.RunConfig ?? new ClientConfig()).PlatformUrl;
        static string UrlLogin => BaseUrl + "validate";
        static string UrlHealthCheck => BaseUrl + "healthCheck";
        static string UrlGetMessages => BaseUrl + "getMessages";
        static string UrlUpdateMessages => BaseUrl + "updateMessages";

        /// <summary>
        /// Posts the credentials as JSON under the keys param1 and param2, e.g.
        /// {"param1":"u","param2":"p"}, and returns the parsed reply.
        /// </summary>
        internal static async Task<WebApiResult<LoginDto>> Login(string username, string password)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                //封装参数
                var dict = new Dictionary<string, object>() { { "param1", username }, { "param2", password } };
                string jsonString = JsonSerializer.Serialize(dict);
                StringContent content = new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");
                //发送POST请求
                HttpResponseMessage response = await httpClient.PostAsync(UrlLogin, content);
                string returnJson = await response.Content.ReadAsStringAsync();
                // Case-insensitive matching lets fields such as "code" or "data" bind to Code and
                // Data; a body that is JSON null makes this return null.
                return JsonSerializer.Deserialize<WebApiResult<LoginDto>>(returnJson, new JsonSerializerOptions{ PropertyNameCaseInsensitive = true});
            }
        }
        internal static async Task<WebApiResult<string>> CheckHealth()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                // The token is sent as the whole Authorization value, with no scheme such as
                // Bearer added in front.
                httpClient.DefaultRequestHeaders.Add("Authorization", ClientParam.Token);
                HttpResponseMessage response = await httpClient.GetAsync(UrlHealthCheck);
                string returnJson = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<WebApiResult<string>>(returnJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
        }

        /// <summary>
        /// Data holds the list of message records the platform returns for this token.
        /// </summary>
        internal static async Task<WebApiResult<List<MessageItem>>> GetMessage()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", ClientParam.Token);
                HttpResponseMessage response = await httpClient.GetAsync(UrlGetMessages);
                string returnJson = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<WebApiResult<List<MessageItem>>>(returnJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
        }

        internal static async Task<WebApiResult<string>> UpdateMessages(List<MessageItem> data)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", ClientParam.Token);
                // Written in camelCase, so CebMsgGuid goes out as cebMsgGuid, while replies are
                // still read case-insensitively.
                string jsonString = JsonSerializer.Serialize(data, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                StringContent content = new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await httpClient.PostAsync(UrlUpdateMessages, content);
                string returnJson = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<WebApiResult<string>>(returnJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
        }
    }
}
