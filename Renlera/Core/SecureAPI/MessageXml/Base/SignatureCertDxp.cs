/*
 * SignatureCertDxp wraps a sender, receiver, message type, payload and message id in a DxpMsg
 * whose TransInfo header is stamped with the local time, then turns it into XML through
 * XmlService. The other classes model an XML-DSig Signature element. Their constructors fill in
 * the algorithm URIs: inclusive canonicalization, RSA-SHA1, enveloped-signature transform and
 * SHA-1 digest. DigestValue, SignatureValue, KeyName and X509Certificate are left unset for other
 * code to supply.
 */
using AlnoNo.Ceb.WinApp.Core;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Renlera.Core.SecureAPI.MessageXml.Base
{
    /// <summary>
    /// DXP报文体
    /// </summary>
   public class SignatureCertDxp
    {
        /// <summary>
        /// 发送者
        /// </summary>
        public string Sendid { get; set; }
        /// <summary>
        /// 接收者
        /// </summary>
        public string ReceiverId { get; set; }
        /// <summary>
        /// 消息类型
        /// </summary>
        public string MsgType { get; set; }
        /// <summary>
        /// 消息体 Base64
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// 业务消息唯一编号
        /// </summary>
        public string CopMsgId { get; set; }


        /// <summary>
        /// Builds a one-receiver envelope. Data is copied as it stands, so any Base64 encoding must
        /// already have been applied to it.
        /// </summary>
        public string SerializeDxp()
        {
            try
            {
                var dxpMsg = new DxpMsg();
                var transInfo =new TransInfo() { CopMsgId = CopMsgId, SenderId = Sendid };
                // The TransInfo constructor creates ReceiverIds as an empty list, so Add needs no
                // null check. Only one receiver is ever added here, even though the list can hold
                // several.
                transInfo.ReceiverIds.Add(ReceiverId);
                // The "s" format gives a sortable local timestamp in the pattern
                // yyyy-MM-ddTHH:mm:ss, with no time-zone offset and no fractional seconds.
                transInfo.CreatTime = string.Format("{0:s}", DateTime.Now);
                transInfo.MsgType = MsgType; 

                dxpMsg.TransInfo = transInfo;
                dxpMsg.Data =  Data;

                return XmlService.SerializerToXmlDxp(dxpMsg);
            }
            catch (Exception ex)
            {
                // Any exception from building or serializing is logged, and callers get an empty
                // string instead of an error and must check for it before sending.
                Serilog.Log.Warning(ex.ToString());
                return string.Empty;
            }

        }
    }

    /// <summary>
    /// The constructor builds SignedInfo and KeyInfo so that a freshly made Signature serializes
    /// its full element tree instead of omitting null children.
    /// </summary>
    [XmlRoot(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class Signature
    {
        public Signature()
        {
            SignedInfo = new SignedInfo();
            KeyInfo = new KeyInfo();
        }

        public SignedInfo SignedInfo { get; set; }
        public string SignatureValue { get; set; }

        public KeyInfo KeyInfo { get; set; }
    }

    [XmlRoot(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class SignedInfo
    {
        /// <summary>
        /// Every nested element is created here, so only the digest value needs filling in before
        /// serialization.
        /// </summary>
        public SignedInfo()
        {
            CanonicalizationMethod = new CanonicalizationMethod();
            SignatureMethod = new SignatureMethod();
            Reference = new Reference();
        }

        public CanonicalizationMethod CanonicalizationMethod { get; set; }
        public SignatureMethod SignatureMethod { get; set; }
        public Reference Reference { get; set; }
    }

    public class CanonicalizationMethod
    {
        public CanonicalizationMethod()
        {
            this.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
        }

        [XmlAttribute]
        public string Algorithm { get; set; }
    }

    [XmlRoot(IsNullable = false)]
    public class SignatureMethod
    {
        public SignatureMethod()
        {
            this.Algorithm = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        }

        [XmlAttribute]
        public string Algorithm { get; set; }
    }

    public class Reference
    {
        public Reference()
        {
            // An empty URI points the reference at the whole enclosing document. Together with the
            // enveloped-signature transform, the digest then covers that document without the
            // Signature element itself.
            URI = "";
            // A one-element array. Together with XmlArrayItem it serializes as a Transforms
            // element holding a single Transform child.
            Transforms = new Transform[] { new Transform() };
            DigestMethod = new DigestMethod();
        }

        [XmlAttribute]
        public string URI { get; set; }

        [XmlArrayItem("Transform")]
        public Transform[] Transforms { get; set; }

        public DigestMethod DigestMethod { get; set; }
        public string DigestValue { get; set; }
    }

    public class Transform
    {
        public Transform()
        {
            this.Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";
        }

        [XmlAttribute]
        public string Algorithm { get; set; }
    }

    public class DigestMethod
    {
        public DigestMethod()
        {
            this.Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1";
        }

        [XmlAttribute]
        public string Algorithm { get; set; }
    }

    public class KeyInfo
    {
        public KeyInfo()
        {
            X509Data = new X509Data();
        }

        public string KeyName { get; set; }

        public X509Data X509Data { get; set; }
    }

    public class X509Data
    {
        public string X509Certificate { get; set; }
    }

    public class TransInfo
    {
        public TransInfo()
        {
            ReceiverIds = new List<string>();
        }

        /// <summary>
        /// 推送的贸易伙伴报文编号
        /// </summary>
        public string CopMsgId { get; set; }

        /// <summary>
        /// 发送方备案编号
        /// </summary>
        public string SenderId { get; set; }

        /// <summary>
        /// Serializes as a ReceiverIds element with one ReceiverId child for each list entry.
        /// </summary>
        [XmlArray("ReceiverIds")]
        [XmlArrayItem("ReceiverId")]
        public List<string> ReceiverIds { get; set; }


        /// <summary>
        /// 消息发送时间
        /// </summary>
        public string CreatTime { get; set; }

        /// <summary>
        /// 消息类型
        /// </summary>
        public string MsgType { get; set; }
    }
}
