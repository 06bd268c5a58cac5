/*
 * Shows the logged-in company and, on each timer tick, runs RunRound. A round checks platform
 * health, then forwards three sources in order: messages fetched from the platform, XML files in
 * the import and export folders, and raw files in the receive folder. Platform messages and folder
 * files are signed with the UKey password, wrapped in a DXP envelope and published to the
 * company's SendMQ; receive files go byte for byte to ReceiveMQ. Every step reads the static
 * ClientParam, so InfoConfig and RunConfig must be filled before a round runs.
 */
using AlnoNo.Ceb.WinApp.Core;
using AlnoNo.Ceb.WinApp.Dto;
using Renlera.Core.SecureAPI.Entity;
using Renlera.Core.SecureAPI.Util;
using Serilog;
using System.Text;

namespace AlnoNo.Ceb.WinApp
{
    /// <summary>
    /// 主窗口：显示登录企业，每隔 RunConfig.Interval 毫秒处理一轮：平台报文、发送目录、接收目录。
    /// </summary>
    internal class MainForm : Form
    {
        internal readonly ListBox lstLog = new() { Dock = DockStyle.Fill };
        /// <summary>
        /// The WinForms timer raises Tick on the UI thread, so running and lstLog are only touched
        /// from that thread and need no lock.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new();
        bool running;

        public MainForm()
        {
            var info = ClientParam.InfoConfig;
            Text = "跨境电商报文客户端";
            ClientSize = new Size(800, 500);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(lstLog);
            Controls.Add(new Label { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleLeft,
                Text = $"企业名称：{info?.Name}    企业编码：{info?.Code}    DXP编号：{info?.Dxpid}" });
            // Falls back to 1000 ms when RunConfig is null; the timer throws for an interval below
            // 1.
            timer.Interval = ClientParam.RunConfig?.Interval ?? 1000;
            timer.Tick += async (s, e) => await RunRound();
            // Starting on Load means the first round runs one interval after the window appears,
            // not at once.
            Load += (s, e) => timer.Start();
        }

        void AddLog(string message)
        {
            Log.Information(message);
            lstLog.Items.Insert(0, $"{DateTime.Now:HH:mm:ss} {message}");
        }

        /// <summary>
        /// 一轮处理；上一轮未结束时不开始新的一轮。
        /// </summary>
        internal async Task RunRound()
        {
            // A tick that arrives while the previous round is still awaiting is dropped, not
            // queued.
            if (running)
                return;
            running = true;
            try
            {
                var health = await HttpRequestHelper.CheckHealth();
                // A null or refused health check ends the round before any source is read, so
                // nothing is fetched, sent or deleted.
                if (health == null || !health.Ok)
                {
                    AddLog("平台不可用：" + health?.Msg);
                    return;
                }
                // An exception in one step skips the later steps for this round; the next tick
                // starts again with the platform messages.
                await SendPlatformMessages();
                await SendFolderFiles();
                await SendReceiveFiles();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "处理出错");
                AddLog("处理出错：" + ex.Message);
            }
            finally
            {
                running = false;
            }
        }

        /// <summary>
        /// Maps a queue definition to the CompanyInfo that SendMessageRabbitMQ takes; QueueName
        /// goes into MqSendQueue whether the target is SendMQ or ReceiveMQ.
        /// </summary>
        static CompanyInfo Queue(RabbitMQConfig mq) => new()
        {
            MqHost = mq.HostName,
            MqVirtualHost = mq.VirtualHost,
            MqPort = mq.Port,
            Username = mq.UserName,
            Password = mq.Password,
            MqSendQueue = mq.QueueName
        };

        /// <summary>
        /// Any receiver other than ExportReceiverId, including null, gives the import message type.
        /// </summary>
        static string MessageType(string receiverId) =>
            receiverId == XmlService.ExportReceiverId ? XmlService.ExportMessageType : XmlService.ImportMessageType;

        /// <summary>
        /// 平台报文：签名、封装DXP、发送到 SendMQ，并把每条的状态回报平台。
        /// </summary>
        async Task SendPlatformMessages()
        {
            var result = await HttpRequestHelper.GetMessage();
            if (result?.Data == null || result.Data.Count == 0)
                return;
            foreach (var item in result.Data)
            {
                // Set before the attempt, so failed items also report a send time.
                item.MessageSendTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                try
                {
                    string signXml = SignatureCert.DoSign(item.MessageContent, ClientParam.RunConfig.UkeyPwd);
                    if (string.IsNullOrEmpty(signXml))
                        throw new Exception("报文签名失败，请检查UKEY及密码");
                    string sendId = string.IsNullOrEmpty(item.SendDxpid) ? ClientParam.InfoConfig.Dxpid : item.SendDxpid;
                    string dxp = XmlService.SerializeDxp(XmlService.GetCopMsgId(sendId), sendId, item.ReceiveDxpid, MessageType(item.ReceiveDxpid), signXml);
                    if (string.IsNullOrEmpty(dxp))
                        throw new Exception("DXP报文封装失败");
                    await XmlService.SendMessageRabbitMQ(Queue(ClientParam.InfoConfig.SendMQ), Encoding.UTF8.GetBytes(dxp));
                    // State 1 with MqState 1 marks a published message; a failure at any step
                    // gives 2 and 0, with the exception text as ResultInfo, and the loop goes on
                    // to the next item.
                    item.State = "1";
                    item.MqState = "1";
                    item.ResultInfo = "发送成功";
                }
                catch (Exception ex)
                {
                    item.State = "2";
                    item.MqState = "0";
                    item.ResultInfo = ex.Message;
                }
                AddLog($"平台报文 {item.Id}：{item.ResultInfo}");
            }
            // Every item, sent or failed, is reported in one call after the loop.
            var update = await HttpRequestHelper.UpdateMessages(result.Data);
            if (update == null || !update.Ok)
                AddLog("回报报文状态失败：" + update?.Msg);
        }

        /// <summary>
        /// 发送目录：PathImport 与 PathExport 中的 XML 文件，每轮至多 BatchFile 个，发送后移出目录。
        /// </summary>
        async Task SendFolderFiles()
        {
            var config = ClientParam.RunConfig;
            string dxpid = ClientParam.InfoConfig.Dxpid;
            // Import files are listed before export files, missing folders are skipped, and Take
            // caps the total for both folders: with BatchFile 2, two import files and c.xml in
            // export, this round sends the two import files and leaves c.xml for the next round.
            var files = new[] { (config.PathImport, XmlService.ImportReceiverId), (config.PathExport, XmlService.ExportReceiverId) }
                .Where(p => Directory.Exists(p.Item1))
                .SelectMany(p => Directory.GetFiles(p.Item1, "*.xml").Select(f => (File: f, ReceiverId: p.Item2)))
                .Take(config.BatchFile);
            foreach (var (file, receiverId) in files)
            {
                // A file that cannot be signed stays in place and is tried again every round.
                string signXml = SignatureCert.DoSign(File.ReadAllText(file), config.UkeyPwd);
                if (string.IsNullOrEmpty(signXml))
                {
                    AddLog($"文件 {Path.GetFileName(file)} 签名失败，保留在原目录");
                    continue;
                }
                var cert = new CertFileInfo
                {
                    SourseFilePath = file,
                    SourseFile = Path.GetFileName(file),
                    CertFileNo = XmlService.GetCopMsgId(dxpid),
                    Sendid = dxpid,
                    ReceiverId = receiverId,
                    MsgType = MessageType(receiverId)
                };
                cert.CertFile = Encoding.UTF8.GetBytes(XmlService.SerializeDxp(cert.CertFileNo, cert.Sendid, cert.ReceiverId, cert.MsgType, signXml));
                if (cert.CertFile.Length == 0)
                {
                    AddLog($"文件 {cert.SourseFile} DXP报文封装失败，保留在原目录");
                    continue;
                }
                await XmlService.SendMessageRabbitMQ(Queue(ClientParam.InfoConfig.SendMQ), cert.CertFile);
                // Deleted only after the publish returns; a publish that throws leaves the file
                // and ends the round.
                File.Delete(cert.SourseFilePath);
                AddLog($"文件 {cert.SourseFile} 已发送（{cert.MsgType}，{cert.CertFileNo}）");
            }
        }

        /// <summary>
        /// 接收目录：PathReceive 及其下一级目录中的文件原样发送到 ReceiveMQ，发送后移出目录。
        /// </summary>
        async Task SendReceiveFiles()
        {
            string root = ClientParam.RunConfig.PathReceive;
            if (!Directory.Exists(root))
                return;
            // Files directly in PathReceive, then files in each immediate subfolder; deeper
            // folders are not read. Bytes go out unsigned and unwrapped.
            foreach (var file in Directory.GetFiles(root).Concat(Directory.GetDirectories(root).SelectMany(Directory.GetFiles)))
            {
                await XmlService.SendMessageRabbitMQ(Queue(ClientParam.InfoConfig.ReceiveMQ), File.ReadAllBytes(file));
                File.Delete(file);
                AddLog($"接收文件 {Path.GetFileName(file)} 已转发");
            }
        }
    }
}
