/*
 * xUnit tests for message signing, card-environment calls, SM4 round trips, XML and DXP
 * serialization, HSM signing and message-ID generation. They pass only against a card that accepts
 * Pin and reports the entity values asserted below, and an HSM holding an SM2 key at index 3. The
 * constant message pieces are shared so that tests can rebuild expected prefixes, or a reordered
 * message, from the same parts.
 */
using AlnoNo.Ceb.WinApp.Core;
using Org.BouncyCastle.Crypto.Signers;
using Renlera.Core.SecureAPI.MessageXml.Base;
using Renlera.Core.SecureAPI.Util;
using SWSignAPI;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Security.Tests
{
    /// <summary>
    /// Renlera 与 XmlService 提供的调用：UKey 签名、卡调用、SM4、XML、DXP、加密机签名、报文编号。
    /// </summary>
    public class SigningTests
    {
        /// <summary>
        /// PIN the card is expected to accept; "00000000" is used throughout as a PIN it must
        /// reject.
        /// </summary>
        const string Pin = "88888888";
        const string Head = "<ceb:CEB311Message xmlns:ceb=\"http://www.chinaport.gov.cn/ceb\">";
        const string BaseTransfer = "<ceb:BaseTransfer><ceb:copCode>3301960001</ceb:copCode></ceb:BaseTransfer>";
        const string Order = "<ceb:Order><ceb:orderNo>订单0001</ceb:orderNo></ceb:Order>";
        /// <summary>
        /// Xml is built from the three pieces so that the signing tests can compare against exactly
        /// these fragments.
        /// </summary>
        const string Xml = Head + BaseTransfer + Order + "</ceb:CEB311Message>";
        static readonly XNamespace Ds = "http://www.w3.org/2000/09/xmldsig#", Dxp = "http://www.chinaport.gov.cn/dxp";

        [Fact]
        public void DoSign_AppendsASignatureOfTheCard_WrongPinGivesEmpty()
        {
            // The StartsWith check shows that DoSign inserts ds:Signature after Order, just before
            // the closing root tag, and leaves the original content unchanged.
            string signed = SignatureCert.DoSign(Xml, Pin);
            Assert.StartsWith(Head + BaseTransfer + Order + "<ds:Signature", signed);
            var signature = XElement.Parse(signed).Element(Ds + "Signature");
            string digest = signature.Descendants(Ds + "DigestValue").Single().Value;
            string cert = signature.Descendants(Ds + "X509Certificate").Single().Value;
            // The digest in the signature must equal the SM3 digest of the unsigned message, so it
            // covers Xml without the signature.
            Assert.Equal(SecureCardUtils.GetSM3Digest(Xml).Message, digest);
            Assert.Equal(SecureCardUtils.SpcGetSignCert().Message, cert);
            Assert.Equal(SecureCardUtils.SpcGetCertNo().Message, signature.Descendants(Ds + "KeyName").Single().Value);
            // The signature is checked over the SignedInfo rebuilt from the digest, using the
            // certificate embedded in the signature itself.
            Assert.True(SecureCardUtils.SpcVerifySignData(cert, SignatureCert.CreatSignedInfoXml(digest), signature.Element(Ds + "SignatureValue").Value).IsSuccess);
            // A rejected PIN yields an empty string rather than an exception.
            Assert.Equal("", SignatureCert.DoSign(Xml, "00000000"));
        }

        [Fact]
        public void SecureCardUtils_GiveTheCardsValues()
        {
            // Order matters: the environment is initialised first, and signing fails until a
            // correct PIN has been verified.
            Assert.True(SecureCardUtils.SpcInitEnvEx().IsSuccess);
            Assert.False(SecureCardUtils.SpcVerifyPin("00000000").IsSuccess);
            Assert.False(SecureCardUtils.SpcSignData("报文").IsSuccess);
            Assert.True(SecureCardUtils.SpcVerifyPin(Pin).IsSuccess);
            Assert.NotEmpty(SecureCardUtils.SpcGetCardId().Message);
            Assert.Equal("3301960001", SecureCardUtils.SpcGetEntId().Message);
            Assert.Equal("示例跨境电商企业", SecureCardUtils.SpcGetEntName().Message);
            Assert.Equal("操作员", SecureCardUtils.SpcGetUName().Message);
            Assert.Equal("RSA", SecureCardUtils.GetDevAsymAlgoFlag().Message);
            // With SHA-1 of "abc" the two sides match only if SpcSha1Digest returns the Base64 of
            // the raw hash.
            Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes("abc"))), SecureCardUtils.SpcSha1Digest("abc").Message);
            string pem = SecureCardUtils.SpcEncodePem("报文").Message;
            var decoded = SecureCardUtils.SpcDecodePem(pem);
            Assert.Equal("报文", decoded.Message);
            string cert = SecureCardUtils.SpcGetSignCert().Message;
            string sign = SecureCardUtils.SpcSignData("报文").Message;
            Assert.True(SecureCardUtils.SpcVerifySignData(cert, "报文", sign).IsSuccess);
            Assert.False(SecureCardUtils.SpcVerifySignData(cert, "报文2", sign).IsSuccess);
            // Signing the decoded bytes, the PEM text and the string must give an identical
            // result, so the card's signatures must be deterministic for this to pass.
            Assert.Equal(sign, SecureCardUtils.SpcSignBytesData((byte[])decoded.Value).Message);
            Assert.Equal(sign, SecureCardUtils.SpcSignPemData(pem).Message);
            // Releases the card environment opened at the start of the test.
            Assert.True(SecureCardUtils.SpcClearEnv().IsSuccess);
        }

        [Fact]
        public void SM4_DecryptGivesTheTextBack()
        {
            // No key is passed, so encryption and decryption must use the same built-in key.
            string cipher = SecurityUtil.SM4Encrypt("跨境电商报文 UKey 123");
            Assert.NotEqual("跨境电商报文 UKey 123", cipher);
            Assert.Equal("跨境电商报文 UKey 123", SecurityUtil.SM4Decrypt(cipher));
        }

        /// <summary>
        /// XmlRoot puts the serialized root in the ceb namespace, matching the CEB311Message root
        /// of real messages.
        /// </summary>
        [XmlRoot("CEB311Message", Namespace = "http://www.chinaport.gov.cn/ceb")]
        public class CebOrder
        {
            public string OrderNo { get; set; }
        }

        [Fact]
        public void Serializers_WriteWhatDeserializeReadsBack()
        {
            string ceb = XmlService.SerializerToXmlCeb(new CebOrder { OrderNo = "订单0001" }, true);
            Assert.StartsWith("<ceb:CEB311Message", ceb);
            Assert.Equal("订单0001", XmlService.DeserializeToObject<CebOrder>(ceb).OrderNo);
            // Unlike the CEB output above, the DXP output must begin with an XML declaration.
            string dxp = XmlService.SerializerToXmlDxp(new DxpMsg { TransInfo = new TransInfo { CopMsgId = "1" }, Data = "QQ==" });
            Assert.StartsWith("<?xml", dxp);
            Assert.Equal("QQ==", XmlService.DeserializeToObject<DxpMsg>(dxp).Data);
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("c", "http://www.chinaport.gov.cn/ceb");
            // The caller's namespace map controls the prefix, so OrderNo is written as c:OrderNo.
            Assert.Contains("<c:OrderNo>x</c:OrderNo>", XmlService.SerializerToXml(new CebOrder { OrderNo = "x" }, namespaces, true));
        }

        [Fact]
        public void SerializeDxp_GivesADxpMsgWithTransInfoAndData()
        {
            // One path passes raw Xml and the other passes already encoded data; both must yield
            // this Data, so SerializeDxp Base64-encodes UTF-8 text itself.
            string data = Convert.ToBase64String(Encoding.UTF8.GetBytes(Xml));
            var fromCert = new SignatureCertDxp { CopMsgId = "ID1", Sendid = "SENDER", ReceiverId = XmlService.ExportReceiverId, MsgType = XmlService.ExportMessageType, Data = data };
            foreach (string text in new[] { XmlService.SerializeDxp("ID1", "SENDER", XmlService.ExportReceiverId, XmlService.ExportMessageType, Xml), fromCert.SerializeDxp() })
            {
                var dxp = XDocument.Parse(text).Root;
                Assert.Equal(Dxp + "DxpMsg", dxp.Name);
                var info = dxp.Element(Dxp + "TransInfo");
                Assert.Equal("ID1", info.Element(Dxp + "CopMsgId").Value);
                Assert.Equal("SENDER", info.Element(Dxp + "SenderId").Value);
                Assert.Equal(XmlService.ExportReceiverId, info.Element(Dxp + "ReceiverIds").Elements(Dxp + "ReceiverId").Single().Value);
                // CreatTime must lie within a minute of the local clock, so it is stamped when the
                // call is made.
                Assert.True((DateTime.Now - DateTime.Parse(info.Element(Dxp + "CreatTime").Value)).Duration() < TimeSpan.FromMinutes(1));
                Assert.Equal(XmlService.ExportMessageType, info.Element(Dxp + "MsgType").Value);
                Assert.Equal(data, dxp.Element(Dxp + "Data").Value);
            }
        }

        [Fact]
        public void SignCebXml_SignsTheMessageWithBaseTransferLastUnderTheKeyIndex()
        {
            // The HSM must sign the message with BaseTransfer moved after Order; the verifier uses
            // the public key exported from the same index, 3.
            byte[] signature = XmlService.SignCebXml("Y2VydA==", 3, Xml);
            byte[] reordered = Encoding.UTF8.GetBytes(Head + Order + BaseTransfer + "</ceb:CEB311Message>");
            var verifier = new SM2Signer();
            verifier.Init(false, new SWHSM().ExportSignPublicKey(3));
            verifier.BlockUpdate(reordered, 0, reordered.Length);
            Assert.True(verifier.VerifySignature(signature));
        }

        [Fact]
        public void GetCopMsgId_IsTheDxpidATimeStampAndThreeDigits()
        {
            string id = XmlService.GetCopMsgId("DXPENT0000000001");
            // The ID is 36 characters: the 16-character dxpid, then a 17-digit timestamp, then 3
            // more digits.
            Assert.Matches(@"^DXPENT0000000001\d{20}$", id);
            // Substring(16, 17) skips the dxpid and reads the yyyyMMddHHmmssfff stamp, which must
            // be within a minute of now.
            var stamp = DateTime.ParseExact(id.Substring(16, 17), "yyyyMMddHHmmssfff", null);
            Assert.True((DateTime.Now - stamp).Duration() < TimeSpan.FromMinutes(1));
        }
    }
}
