// 替身（stand-in）：贸易平台是无法取得的服务器，此处为本机 127.0.0.1 上的 HttpListener 小服务。
// 数据文件 data.json 含账号、企业（SendMQ/ReceiveMQ 指向本地 RabbitMQ）与报文：校验账号、签发并核对令牌，
// 下发 state 为 "0" 的待发报文，记录客户端回报的状态。启动时在 RabbitMQ 上声明企业的两个队列。
using RabbitMQ.Client;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace PlatformStub
{
    public class PlatformServer : IDisposable
    {
        public const string DefaultPrefix = "http://127.0.0.1:18080/zfpt/api/admin/client/";
        readonly HttpListener listener = new();
        readonly JsonObject data;
        readonly HashSet<string> tokens = new();

        public PlatformServer(string dataFile) => data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();

        /// <summary>平台上的报文，含客户端回报的状态</summary>
        public JsonArray Messages => data["messages"]!.AsArray();

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            using var server = new PlatformServer(file);
            server.DeclareQueues().Wait();
            server.Start(prefix);
            Console.WriteLine("平台替身已启动：" + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public async Task DeclareQueues()
        {
            foreach (var name in new[] { "sendMQ", "receiveMQ" })
            {
                var mq = data["company"]![name]!;
                var factory = new ConnectionFactory
                {
                    HostName = (string)mq["hostName"]!,
                    VirtualHost = (string)mq["virtualHost"]!,
                    Port = (int)mq["port"]!,
                    UserName = (string)mq["userName"]!,
                    Password = (string)mq["password"]!
                };
                using var connection = await factory.CreateConnectionAsync();
                using var channel = await connection.CreateChannelAsync();
                await channel.QueueDeclareAsync((string)mq["queueName"]!, durable: true, exclusive: false, autoDelete: false);
            }
        }

        public void Start(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    JsonObject result;
                    lock (data)
                        result = Answer(context.Request.Url.Segments.Last(), context.Request.Headers["Authorization"], body);
                    byte[] bytes = Encoding.UTF8.GetBytes(result.ToJsonString());
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        JsonObject Answer(string action, string? token, string body)
        {
            if (action == "validate")
            {
                var login = JsonNode.Parse(body)!;
                var account = data["account"]!;
                if ((string?)login["param1"] != (string?)account["userName"] || (string?)login["param2"] != (string?)account["password"])
                    return Result(false, "用户名或密码错误", null);
                string newToken = Guid.NewGuid().ToString("N");
                tokens.Add(newToken);
                return Result(true, "登录成功", new JsonObject { ["token"] = newToken, ["info"] = data["company"]!.DeepClone() });
            }
            if (token == null || !tokens.Contains(token))
                return Result(false, "登录已失效，请重新登录", null);
            switch (action)
            {
                case "healthCheck":
                    return Result(true, "ok", "ok");
                case "getMessages":
                    return Result(true, "ok", new JsonArray(Messages.Where(m => (string?)m!["state"] == "0").Select(m => m!.DeepClone()).ToArray()));
                case "updateMessages":
                    foreach (var item in JsonNode.Parse(body)!.AsArray())
                    {
                        var message = Messages.FirstOrDefault(m => (string?)m!["id"] == (string?)item!["id"]);
                        if (message == null)
                            continue;
                        foreach (var field in new[] { "state", "mqState", "messageSendTime", "resultInfo" })
                            message[field] = item![field]?.DeepClone();
                        Console.WriteLine($"updateMessages {item!["id"]}: state={item["state"]} mqState={item["mqState"]} {item["resultInfo"]}");
                    }
                    return Result(true, "ok", null);
            }
            return Result(false, "未知接口：" + action, null);
        }

        static JsonObject Result(bool ok, string msg, JsonNode? result) =>
            new() { ["code"] = ok ? 200 : 500, ["msg"] = msg, ["data"] = result, ["ok"] = ok };

        public void Dispose() => listener.Close();
    }
}
