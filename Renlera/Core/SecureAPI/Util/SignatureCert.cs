/*
 * Produces an enveloped signature for a CEB XML document using the security card. It first checks
 * that the input parses and takes the root name, then verifies the PIN. It takes an SM3 digest of
 * the input text, builds a canonical SignedInfo holding that digest and has the card sign it.
 * SignatureXMLByW3C then builds ds:Signature from the digest, signature, certificate number and
 * certificate, and that element is inserted before the root's closing tag. Any failed step yields
 * an empty string.
 */
using Renlera.Core.SecureAPI;
using Renlera.Core.SecureAPI.MessageXml.Base;
using Renlera.Core.SecureAPI.Util;
using Serilog;
using System.Xml;

namespace Renlera.Core.SecureAPI.Util
{
    /// <summary>
    /// 报文签名服务类
    /// </summary>
    public class SignatureCert
    {
        /// <summary>
        /// 生成实际签名XML内容
        /// 生成XML签名示例[应用程序按照完全符合上述规范的要求形成<Signature>标签内容并追加到第一个方法返回值后，
        ///形成最终签名的XML内容]
        /// </summary>
        /// <param name="xml">用户上传的XML内容，必须是已格式化好的XML数据</param>
        /// <param name="password">密钥口令</param>
        /// <returns>已签名的XML内容</returns>
        public static string DoSign(string xml, string password)
        {
            // The outer catch logs every exception, including the rethrown parse error below, and
            // turns it into an empty string.
            try
            {
                //判断XML格式是否正确
                string rootName = string.Empty;
                try
                {
#pragma warning disable CS8600 // 将 null 字面量或可能为 null 的值转换为非 nullable 类型。
                    //加载xmldocument;
                    var docu = new XmlDocument { PreserveWhitespace = true };
                    // The document is parsed only to validate it and read the root name; the
                    // original string, not this DOM, is digested and later spliced.
                    docu.LoadXml(xml);
                    if (docu.DocumentElement != null)
                        rootName = docu.DocumentElement.Name;
#pragma warning restore CS8600 // 将 null 字面量或可能为 null 的值转换为非 nullable 类型。
                }
                catch (Exception ex)
                {
                    throw new Exception("对原始XML签名时出错，ERROR：" + ex.Message);
                }

                //验证PIN码 验证用户密码
                if (!SecureCardUtils.SpcVerifyPin(password).IsSuccess)
                    return string.Empty;

                // The digest covers the xml string exactly as passed in, so its formatting and
                // whitespace are what the digest binds.
                var digestValue = SecureCardUtils.GetSM3Digest(xml);
                if (!digestValue.IsSuccess)
                    return string.Empty;

                //使用证书对SignedInfo内容进行加签
                var signatureValue = SecureCardUtils.SpcSignData(CreatSignedInfoXml(digestValue.Message));//签名算法
                // The card signs the canonical SignedInfo text, not the document itself; the
                // result's Message becomes SignatureValue.
                if (!signatureValue.IsSuccess)
                    return string.Empty;

                var keyName = SecureCardUtils.SpcGetCertNo();//序列号
                if (!keyName.IsSuccess)
                    return string.Empty;
                // The IsSuccess result of this lookup is not checked: on failure Message is null,
                // and CreatSignatureXml then writes KeyInfo without X509Data.
                var x509Certificate = SecureCardUtils.SpcGetSignCert();//数字证书信息

                //生成最终signature
                string signaturexml = new SignatureXMLByW3C(digestValue.Message, signatureValue.Message, keyName.Message,
                    x509Certificate.Message).CreatSignatureXml();

                //生成签名XML
                var endIndex = xml.IndexOf($"</{rootName}>", StringComparison.Ordinal);

                // The first occurrence of the closing root tag is the cut point, e.g.
                // "<r><x/></r>" becomes "<r><x/>" + signature + "</r>". A self-closing root makes
                // IndexOf return -1 and Substring throw, which ends in an empty result.
                var returnXml =
                    xml.Substring(0, endIndex) +
                    signaturexml +
                    $"</{rootName}>";

                // If canonicalization fails, XmlC14NTransform returns an empty string, and DoSign
                // passes that back as well.
                return SignatureXMLByW3C.XmlC14NTransform(returnXml);



            }
            catch (Exception ex)
            {
                Log.Warning(ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// 构建signInfo指定的xml字符串
        /// </summary>
        /// <returns></returns>
        public static string CreatSignedInfoXml(string digestValue)
        {
            // Only DigestValue is set here; every other SignedInfo field comes from the SignedInfo
            // class itself.
            var siginfo = new SignedInfo() { Reference = { DigestValue = digestValue } };

            var namepsaces = new System.Xml.Serialization.XmlSerializerNamespaces();
            namepsaces.Add("ds", "http://www.w3.org/2000/09/xmldsig#");
            namepsaces.Add("ceb", "http://www.chinaport.gov.cn/ceb");
            namepsaces.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");

            // XmlSerializer declares all three namespaces on the root, and inclusive C14N keeps
            // them, so these declarations are part of the text the card signs; changing the list
            // changes the signature.
            return SignatureXMLByW3C.XmlC14NTransform(SignatureXMLByW3C.SerializerToSignatureCert(siginfo, namepsaces, true).Replace("\t", ""));
        }
    }
}
