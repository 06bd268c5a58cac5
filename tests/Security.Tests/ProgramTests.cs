using AlnoNo.Ceb.WinApp;
using AlnoNo.Ceb.WinApp.Core;
using PlatformStub;
using RabbitMQ.Client;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// 程序的作业（登录、主窗口的一轮）对平台替身与本地 RabbitMQ 运行。
    /// </summary>
    public class ProgramTests : IAsyncLifetime
    {
        const string Prefix = "http://127.0.0.1:18081/zfpt/api/admin/client/";
        readonly PlatformServer platform = new(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
        readonly string folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));

        public async Task InitializeAsync()
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            await platform.DeclareQueues();
            platform.Start(Prefix);
            ClientParam.RunConfig = new ClientConfig
            {
                PlatformUrl = Prefix,
                UkeyPwd = "88888888",
                PathImport = Path.Combine(folder, "import"),
                PathExport = Path.Combine(folder, "export"),
                PathReceive = Path.Combine(folder, "receive")
            };
            await Drain("ceb.send");
            await Drain("ceb.receive");
        }

        public async Task DisposeAsync()
        {
            platform.Dispose();
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        static async Task<List<string>> Drain(string queue)
        {
            var factory = new ConnectionFactory { HostName = "127.0.0.1" };
            using var connection = await factory.CreateConnectionAsync();
            using var channel = await connection.CreateChannelAsync();
            var bodies = new List<string>();
            BasicGetResult result;
            while ((result = await channel.BasicGetAsync(queue, autoAck: true)) != null)
                bodies.Add(Encoding.UTF8.GetString(result.Body.ToArray()));
            return bodies;
        }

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
            Assert.Null(ClientParam.Token);

            await Login("demo123");
            Assert.NotNull(ClientParam.Token);
            Assert.Equal("DXPENT0000000001", ClientParam.InfoConfig.Dxpid);
            Assert.Equal("ceb.send", ClientParam.InfoConfig.SendMQ.QueueName);
        }
    }
}
