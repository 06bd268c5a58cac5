/*
 * Turns business objects into customs XML, signs it, wraps it and publishes it. Objects are
 * serialized with ceb or dxp namespace prefixes. The CEB XML is SM2-signed through an SWHSM
 * device. The DXP envelope carries its payload as Base64 text and goes onto a RabbitMQ queue
 * through the default exchange. All methods are static and share no state: each call creates its
 * own serializer, device handle or connection. GetCopMsgId produces the message ids that
 * SerializeDxp expects, and DeserializeToObject maps reply XML back onto a type.
 */
using Renlera.Core.SecureAPI;
using Renlera.Core.SecureAPI.Entity;
using Renlera.Core.SecureAPI.MessageXml.Base;
using Renlera.Core.SecureAPI.Util;
using RabbitMQ.Client;
using Serilog;
using SWSignAPI;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace AlnoNo.Ceb.WinApp.Core
{
    public class XmlService
    {
        /// <summary>
        /// Receiver codes and message type names of the kind SerializeDxp writes into
        /// TransInfo.ReceiverIds and TransInfo.MsgType.
        /// </summary>
        public const string ImportReceiverId = "DXPEDCCEB0000002";//进口单证
        public const string ExportReceiverId = "DXPEDCCEB0000003";//出口单证
        public const string ImportMessageType = "CebImport";
        public const string ExportMessageType = "CebExport";

        #region 对象序列化与反序列化
        /// <summary>
        /// 对象序列化为XML
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serialObject"></param>
        /// <param name="omitXmlDeclaration">是否忽略XML声明（XML版本、编码等信息） false:输出声明 true:不输出声明</param>
        /// <returns>XML内容</returns>
        public static string SerializerToXmlCeb<T>(T serialObject, bool omitXmlDeclaration = false) where T : class
        {
            // Registering these prefixes makes XmlSerializer write elements of the type's ceb
            // namespace as ceb:Name, declaring both namespaces on the root element.
            XmlSerializerNamespaces namepsaces = new();
            namepsaces.Add("ceb", "http://www.chinaport.gov.cn/ceb");
            namepsaces.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");

            return SerializerToXml(serialObject, namepsaces, omitXmlDeclaration);
        }

        /// <summary>
        /// 对象序列化为XML
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serialObject"></param>
        /// <returns>XML内容</returns>
        public static string SerializerToXmlDxp<T>(T serialObject) where T : class
        {
            // The envelope also declares ds and dxp, and it always keeps the XML declaration
            // because omitXmlDeclaration is left at its default of false.
            XmlSerializerNamespaces namepsaces = new();
            namepsaces.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            namepsaces.Add("ds", "http://www.w3.org/2000/09/xmldsig#");
            namepsaces.Add("dxp", "http://www.chinaport.gov.cn/dxp");

            return SerializerToXml(serialObject, namepsaces);
        }


        /// <summary>
        /// 对象序列化为XML并命名序列化命名空间
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serialObject"></param>
        /// <param name="namepsaces"></param>
        /// <param name="omitXmlDeclaration">是否忽略XML声明（XML版本等注释） false:输出声明 true:不输出声明</param>
        /// <returns>XML内容</returns>
        public static string SerializerToXml<T>(T serialObject, XmlSerializerNamespaces namepsaces, bool omitXmlDeclaration = false) where T : class
        {

            using MemoryStream stream = new();
            // Encoding.UTF8 makes the writer emit a byte order mark first; the StreamReader below
            // detects and drops it, so the returned string starts at the declaration or root.
            XmlWriterSettings setting = new()
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = omitXmlDeclaration
            };
            // The writer must be disposed before the stream is read, because disposing flushes its
            // buffered output; reading inside this block could return partial XML.
            using (XmlWriter xmlWriter = XmlWriter.Create(stream, setting))
            {
                // Using GetType instead of typeof(T) serializes the runtime type, so a derived
                // object passed as its base still keeps its own elements.
                XmlSerializer serializer = new(serialObject.GetType());
                serializer.Serialize(xmlWriter, serialObject, namepsaces);
            }
            stream.Position = 0;
            using StreamReader sr = new(stream, Encoding.UTF8);
            return sr.ReadToEnd();

        }


        #endregion

        #region 签名加密
        /// <summary>
        /// 
        /// </summary>
        /// <param name="base64cert">base64证书账号</param>
        /// <param name="keyIndex">密钥下标</param>
        /// <param name="cebXml">xml数据</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static byte[] SignCebXml(string base64cert, int keyIndex, string cebXml)
        {

            // XmlDocument drops insignificant whitespace by default, so the indentation of cebXml
            // is not part of the signed bytes.
            XmlDocument xmlDoc = new();
            xmlDoc.LoadXml(cebXml);
            XmlElement xmlEle = xmlDoc.DocumentElement!;
            // When the first child is a BaseTransfer element (prefixed names such as
            // ceb:BaseTransfer match too), it is moved after the last child, e.g. [BaseTransfer,
            // Order] becomes [Order, BaseTransfer]. A root with no children leaves nodeT null, and
            // the Name access throws.
            XmlNode nodeT = xmlEle.ChildNodes.Item(0)!;
            XmlNode nodeP = xmlEle.ChildNodes.Item(xmlEle.ChildNodes.Count - 1)!;
            if (nodeT.Name.Contains("BaseTransfer"))
            {
                xmlEle.InsertAfter(nodeT, nodeP);
            }
            // The signature covers these bytes of the reordered, whitespace-stripped document, not
            // the original cebXml text.
            byte[] strIn = Encoding.UTF8.GetBytes(xmlDoc.InnerXml);
            var hsm = new SWHSM();
            var sigService = new SignSm2(hsm);

            // A nonzero code from either device call is written to the console and becomes an
            // exception, so the caller never receives partial signature data.
            var openResult = hsm.OpenDevice();
            if (openResult.code != 0)
            {
                Console.WriteLine( $"OpenDevice error: {openResult.msg}");
                throw new Exception("加密机链接失败");
            }

            // keyIndex chooses which key slot on the device signs; base64cert is passed through to
            // the signing call unchanged.
            var signResult = sigService.Sm2Sign(strIn, base64cert, keyIndex);
            if (signResult.code != 0)
            {
                Console.WriteLine($"Sm2Sign error: {signResult.msg}");
                throw new Exception("加密机签名失败");
            }
            return signResult.data;


        }
        #endregion

        # region 报文封装
        /// <summary>
        /// 封装标准DXP报文
        /// </summary>
        /// <param name="copMsgId">
        /// 数字609380022020010916332900，6093800 + 2020 + 01 + 09 + 1633 + 2900+序号
        /// 数字595038422019121220182655，5950384 + 2019 + 12 + 12 + 2018 + 2655
        /// </param>
        /// <param name="sendId">发送方代码</param>
        /// <param name="receiverId">接收方代码</param>
        /// <param name="xmlData">发送数据</param>
        /// <returns></returns>
        public static string SerializeDxp(string copMsgId, string sendId, string receiverId, string msgType, string xmlData)
        {
            // Any failure is logged as a warning and an empty string is returned, so callers have
            // to check for empty rather than catch.
            try
            {
                DxpMsg dxp = new();
                TransInfo transInfo = new()
                {
                    CopMsgId = copMsgId ,//唯一编号
                    SenderId = sendId //自建平台代码,提交备案核发开通的交换平台代码由规范统一编制并定期发布
                };
                transInfo.ReceiverIds.Add(receiverId);//接收方代码
                // The "s" format gives yyyy-MM-ddTHH:mm:ss in local time, without milliseconds or
                // an offset.
                transInfo.CreatTime = string.Format("{0:s}", DateTime.Now);//创建时间统一采用ISO8601扩展格式编码，时区为本地时区。例如：2022-01-01T09:44:13
                transInfo.MsgType = msgType;//提交单证为CebImport，海关回执单证为CebReturn
                dxp.TransInfo = transInfo;
                // Base64 makes the business XML opaque text inside the envelope, so its markup is
                // neither escaped nor parsed as part of the DXP document.
                dxp.Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlData));//DxP_Data标签中的业务数据以Base64编码
                return SerializerToXmlDxp(dxp);
            }
            catch (Exception ex)
            {
                Log.Warning(ex.ToString());
                return string.Empty;
            }

        }

        /// <summary>
        /// 发送到RabbitMQ
        /// </summary>
        /// <param name="company">队列配置</param>
        /// <param name="signXmlMessage">已签名的XML内容</param>
        /// <returns></returns>
        internal static async Task SendMessageRabbitMQ(CompanyInfo company, byte[] signXmlMessage)
        {
            // 1. 创建工厂
            ConnectionFactory factory = new()
            {
                HostName = company.MqHost,
                VirtualHost = company.MqVirtualHost,
                Port = company.MqPort,
                UserName = company.Username,
                Password = company.Password
            };

            // 2. 建立连接
            using var connection = await factory.CreateConnectionAsync();

            // 3. 创建通道
            using var channel = await connection.CreateChannelAsync();

            // 4. 发布消息到默认交换机
            await channel.BasicPublishAsync(
                exchange: string.Empty, // 默认交换机
                routingKey: company.MqSendQueue,           // 指定目标队列名
                body: signXmlMessage
            );
        }
        #endregion

        # region 海关回执
        /// <summary>
        /// 生成报文唯一编号：dxpid + 时间戳（精确到毫秒） + 三位随机数
        /// </summary>
        /// <returns></returns>
        public static string GetCopMsgId(string dxpid)
        {
            // The 17-digit timestamp plus a three-digit suffix adds 20 characters to dxpid;
            // Next(100, 999) excludes 999, so the suffix runs from 100 to 998. Two calls in the
            // same millisecond collide only when their suffixes match.
            var random = new Random();
            return dxpid + DateTime.Now.ToString("yyyyMMddHHmmssfff") + random.Next(100, 999);
        }

        #endregion

        #region XML序列化与 XML反序列化

        /// <summary>
        /// The XML must match T's serialization mapping; XmlSerializer reports a mismatch or
        /// malformed text as InvalidOperationException, which propagates to the caller.
        /// </summary>
        public static T DeserializeToObject<T>(string xml) where T : class
        {
            using StringReader sr = new(xml);
            XmlSerializer xs = new(typeof(T));
            return (T)xs.Deserialize(sr);
        }

        #endregion
    }
}
