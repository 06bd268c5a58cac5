/*
 * Runs LoginForm and MainForm rounds end to end against a PlatformServer on port 18081 and a
 * RabbitMQ broker on 127.0.0.1. Each test gets a platform freshly loaded from data.json, a new
 * temp folder and a new ClientConfig. InitializeAsync empties ceb.send and ceb.receive, and Drain
 * both empties and returns a queue, so assertions see exactly what the test's rounds published.
 * Parallel runs are turned off because the tests share the static ClientParam, the fixed port and
 * the two queues.
 */
using AlnoNo.Ceb.WinApp;
using AlnoNo.Ceb.WinApp.Core;
using PlatformStub;
using RabbitMQ.Client;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// 程序的作业（登录、主窗口的一轮）对平台替身与本地 RabbitMQ 运行。
    /// </summary>
    public class ProgramTests : IAsyncLifetime
    {
        /// <summary>
        /// Its own port, apart from PlatformServer.DefaultPrefix.
        /// </summary>
        const string Prefix = "http://127.0.0.1:18081/zfpt/api/admin/client/";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from the message states
        /// in data.json and a new temp folder.
        /// </summary>
        readonly PlatformServer platform = new(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
        readonly string folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));

        public async Task InitializeAsync()
        {
            // Keeps forms from installing a WindowsFormsSynchronizationContext, so awaits in
            // LoginAsync and RunRound resume on the thread pool instead of waiting for a message
            // loop the tests never run.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            await platform.DeclareQueues();
            platform.Start(Prefix);
            // The folders are not created here; a round skips any folder that does not exist until
            // a test writes into it.
            ClientParam.RunConfig = new ClientConfig
            {
                PlatformUrl = Prefix,
                UkeyPwd = "88888888",
                PathImport = Path.Combine(folder, "import"),
                PathExport = Path.Combine(folder, "export"),
                PathReceive = Path.Combine(folder, "receive")
            };
            // Empties both queues so a test sees only what its own rounds publish.
            await Drain("ceb.send");
            await Drain("ceb.receive");
        }

        public async Task DisposeAsync()
        {
            platform.Dispose();
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        static async Task<List<byte[]>> Drain(string queue)
        {
            // Only the host is set, so the client's defaults apply for port, virtual host and
            // credentials.
            var factory = new ConnectionFactory { HostName = "127.0.0.1" };
            using var connection = await factory.CreateConnectionAsync();
            using var channel = await connection.CreateChannelAsync();
            var bodies = new List<byte[]>();
            BasicGetResult result;
            // BasicGetAsync gives null once the queue is empty; autoAck removes each message as it
            // is read.
            while ((result = await channel.BasicGetAsync(queue, autoAck: true)) != null)
                bodies.Add(result.Body.ToArray());
            return bodies;
        }

        /// <summary>
        /// Asserts OK, so a failed login stops the calling test at once.
        /// </summary>
        static async Task Login(string password)
        {
            var form = new LoginForm();
            form.txtUserName.Text = "demo";
            form.txtPassword.Text = password;
            await form.LoginAsync();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }

        [Fact]
        public async Task Login_GoodAccountKeepsTokenAndCompany_RefusalShowsMsg()
        {
            ClientParam.Token = null;
            var refused = new LoginForm();
            refused.txtUserName.Text = "demo";
            refused.txtPassword.Text = "wrong";
            // After a refusal, LoginAsync blocks in MessageBox.Show. This task polls for that box,
            // reads its text and closes it through Invoke on its own thread, which lets LoginAsync
            // return.
            var shown = Task.Run(async () =>
            {
                Form box;
                while ((box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != refused)) == null)
                    await Task.Delay(100);
                // Mono 的 MessageBox 是一个窗体，正文在字段 msgbox_text 中
                var text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Invoke(new Action(box.Close));
                return text;
            });
            await refused.LoginAsync();
            Assert.Contains("用户名或密码错误", await shown);
            Assert.NotEqual(DialogResult.OK, refused.DialogResult);
            // Token was cleared at the start, so this proves the refused login stored none.
            Assert.Null(ClientParam.Token);

            await Login("demo123");
            Assert.NotNull(ClientParam.Token);
            Assert.Equal("DXPENT0000000001", ClientParam.InfoConfig.Dxpid);
            Assert.Equal("ceb.send", ClientParam.InfoConfig.SendMQ.QueueName);
        }

        static readonly XNamespace Dxp = "http://www.chinaport.gov.cn/dxp";

        /// <summary>发送队列中的 DXP 报文：(发送方, 接收方, 报文类型, 解码后的 Data)</summary>
        static async Task<List<(string Sender, string Receiver, string MsgType, string Data)>> SentDxp()
        {
            // Reads only the first ReceiverId and decodes Data from Base64 as UTF-8, so the signed
            // business XML can be searched as text.
            return (await Drain("ceb.send")).Select(body =>
            {
                var root = XDocument.Parse(Encoding.UTF8.GetString(body)).Root;
                var info = root.Element(Dxp + "TransInfo");
                return (info.Element(Dxp + "SenderId").Value, info.Element(Dxp + "ReceiverIds").Element(Dxp + "ReceiverId").Value,
                    info.Element(Dxp + "MsgType").Value, Encoding.UTF8.GetString(Convert.FromBase64String(root.Element(Dxp + "Data").Value)));
            }).ToList();
        }

        [Fact]
        public async Task Round_PlatformMessagesAreSignedPublishedAndReported()
        {
            await Login("demo123");
            var form = new MainForm();
            // The work folders do not exist yet, so only platform messages are processed.
            await form.RunRound();
            var sent = await SentDxp();
            Assert.Equal(2, sent.Count);
            Assert.All(sent, m => Assert.Equal("DXPENT0000000001", m.Sender));
            Assert.All(sent, m => Assert.Contains("<ds:SignatureValue>", m.Data));
            Assert.Contains(sent, m => m.Receiver == "DXPEDCCEB0000002" && m.MsgType == "CebImport" && m.Data.Contains("ORDER20261213001"));
            Assert.Contains(sent, m => m.Receiver == "DXPEDCCEB0000003" && m.MsgType == "CebExport" && m.Data.Contains("ORDER20261213002"));
            Assert.All(platform.Messages, m => Assert.Equal("1", (string)m["state"]));
            // One log line per platform message; a successful status report adds none.
            Assert.Equal(2, form.lstLog.Items.Count);
        }

        [Fact]
        public async Task Round_MessagesThatCannotBeSignedAreReportedFailedNotPublished()
        {
            await Login("demo123");
            // A UKey password that signing rejects makes every message fail; each is still
            // reported with state 2, and none reaches the queue.
            ClientParam.RunConfig.UkeyPwd = "00000000";
            await new MainForm().RunRound();
            Assert.Empty(await Drain("ceb.send"));
            Assert.All(platform.Messages, m => Assert.Equal("2", (string)m["state"]));
            Assert.All(platform.Messages, m => Assert.Contains("签名失败", (string)m["resultInfo"]));
        }

        static void Write(string folder, string name, string content)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), content);
        }

        [Fact]
        public async Task Round_SendFoldersArePublishedInBatchesAndEmptied()
        {
            await Login("demo123");
            // Marks every message sent, so the platform returns none and only folder files are
            // published.
            foreach (var message in platform.Messages)
                message["state"] = "1";
            var config = ClientParam.RunConfig;
            // With three files and a batch of 2, the first round sends the two import files, which
            // are listed first, and leaves c.xml in export; the second round sends it.
            config.BatchFile = 2;
            Write(config.PathImport, "a.xml", (string)platform.Messages[0]["messageContent"]);
            Write(config.PathImport, "b.xml", (string)platform.Messages[0]["messageContent"]);
            Write(config.PathExport, "c.xml", (string)platform.Messages[1]["messageContent"]);
            var form = new MainForm();
            await form.RunRound();
            Assert.Single(Directory.GetFiles(config.PathExport));
            await form.RunRound();
            var sent = await SentDxp();
            Assert.Equal(2, sent.Count(m => m.Receiver == "DXPEDCCEB0000002" && m.MsgType == "CebImport" && m.Data.Contains("ORDER20261213001")));
            Assert.Single(sent, m => m.Receiver == "DXPEDCCEB0000003" && m.MsgType == "CebExport" && m.Data.Contains("ORDER20261213002"));
            Assert.All(sent, m => Assert.Contains("<ds:SignatureValue>", m.Data));
            Assert.Empty(Directory.GetFiles(config.PathImport).Concat(Directory.GetFiles(config.PathExport)));

            // A rejected password leaves d.xml unsigned, so it stays in import and nothing is
            // published.
            config.UkeyPwd = "00000000";
            Write(config.PathImport, "d.xml", (string)platform.Messages[0]["messageContent"]);
            await form.RunRound();
            Assert.Empty(await Drain("ceb.send"));
            Assert.Single(Directory.GetFiles(config.PathImport));
        }

        [Fact]
        public async Task Round_ReceiveFolderFilesGoAsTheyAreOneLevelDown()
        {
            await Login("demo123");
            var config = ClientParam.RunConfig;
            // Arbitrary bytes, compared byte for byte after forwarding, show that receive files
            // are not decoded or re-encoded.
            byte[] receipt = { 0x3C, 0xE4, 0xB8, 0xAD, 0x00, 0xFF, 0x0A };
            Directory.CreateDirectory(Path.Combine(config.PathReceive, "sub", "deeper"));
            File.WriteAllBytes(Path.Combine(config.PathReceive, "sub", "r.bin"), receipt);
            // Two levels down, so it must not be sent; Assert.Single below proves only r.bin was.
            Write(Path.Combine(config.PathReceive, "sub", "deeper"), "x.txt", "not sent");
            await new MainForm().RunRound();
            Assert.Equal(receipt, Assert.Single(await Drain("ceb.receive")));
            Assert.False(File.Exists(Path.Combine(config.PathReceive, "sub", "r.bin")));
        }

        [Fact]
        public async Task Round_EndsWhenThePlatformRefusesTheHealthCheck()
        {
            await Login("demo123");
            // The platform never issued this token, so the health check fails, the round stops
            // before fetching messages, and every state stays 0.
            ClientParam.Token = "expired";
            var form = new MainForm();
            await form.RunRound();
            Assert.Empty(await Drain("ceb.send"));
            Assert.All(platform.Messages, m => Assert.Equal("0", (string)m["state"]));
            Assert.Contains("登录已失效", (string)form.lstLog.Items[0]);
        }
    }
}
