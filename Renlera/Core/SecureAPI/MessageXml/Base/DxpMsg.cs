using System.Xml.Serialization;

namespace Renlera.Core.SecureAPI.MessageXml.Base
{
    /// <summary>
    /// DXP报文根节点 dxp:DxpMsg，包含传输信息与Base64编码的业务数据
    /// </summary>
    [XmlRoot("DxpMsg", Namespace = "http://www.chinaport.gov.cn/dxp")]
    public class DxpMsg
    {
        /// <summary>
        /// 传输信息
        /// </summary>
        public TransInfo TransInfo { get; set; }

        /// <summary>
        /// 业务数据 Base64
        /// </summary>
        public string Data { get; set; }
    }
}
