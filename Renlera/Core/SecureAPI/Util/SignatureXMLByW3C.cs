/*
 * Builds the ds:Signature element and supplies two shared helpers: tab-indented XML serialization
 * and inclusive C14N canonicalization. The four-argument constructor stores the digest, signature,
 * key name and certificate that CreatSignatureXml serializes. The text is then stripped of tabs
 * and canonicalized. SignatureCert uses the same helpers for SignedInfo, so both pieces are
 * produced the same way.
 */
using Renlera.Core.SecureAPI.MessageXml.Base;
using XmlDsigC14NTransform = System.Security.Cryptography.Xml.XmlDsigC14NTransform;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Renlera.Core.SecureAPI.Util
{
    public class SignatureXMLByW3C
    {
        /// <summary>
        /// Set only by the four-argument constructor; after the parameterless constructor they stay
        /// null and CreatSignatureXml writes empty values.
        /// </summary>
        private string _digestValue;
        private string _signatureValue;
        private string _keyName;
        private string _x509Certificate;

        public SignatureXMLByW3C()
        { }

        public SignatureXMLByW3C(string digestValue, string signatureValue, string keyName, string x509Certificate)
        {
            this._digestValue = digestValue;
            this._signatureValue = signatureValue;
            this._keyName = keyName;
            this._x509Certificate = x509Certificate;
        }

        /// <summary>
        /// 构建signatrue指定的xml字符串
        /// </summary>
        /// <returns></returns>
        public string CreatSignatureXml()
        {
            // 构建Signature对象
            var signature = new Signature()
            {
                SignedInfo = new SignedInfo()
                {
                    Reference = { DigestValue = this._digestValue }
                },
                SignatureValue = this._signatureValue,
                KeyInfo = string.IsNullOrEmpty(this._x509Certificate)
                    ? new KeyInfo() { KeyName = this._keyName, X509Data = null }
                    : new KeyInfo() { KeyName = this._keyName, X509Data = { X509Certificate = this._x509Certificate } }
            };

            // An empty or null certificate makes KeyInfo carry only KeyName, with X509Data null.
            // Only the ds prefix is declared here, unlike SignedInfo's serialization in
            // SignatureCert.
            var namepsaces = new XmlSerializerNamespaces();
            namepsaces.Add("ds", "http://www.w3.org/2000/09/xmldsig#");
            // Removing tabs strips the indentation added by SerializerToSignatureCert but keeps
            // the line breaks, which then pass through canonicalization.
            return XmlC14NTransform(SerializerToSignatureCert(signature, namepsaces, true).Replace("\t", ""));
        }

        /// <summary>
        /// 对指定字符串进行C14N转换
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string XmlC14NTransform(string str)
        {
            // stream is reassigned to the transform's output further down, so the finally block
            // closes that output stream.
            var stream = new MemoryStream();
            try
            {
                // 将字符串转换成流
                var stringReader = new StringReader(str);
                // PreserveWhitespace keeps the line breaks left after tab removal, so they appear
                // in the canonical text.
                var xmlDocument = new XmlDocument { PreserveWhitespace = true };
                xmlDocument.Load(stringReader);
                XmlWriter xw = XmlWriter.Create(stream);
                xmlDocument.WriteTo(xw);
                // Flushing moves the writer's buffered output into the stream before it is
                // rewound; without it the transform would read an empty or truncated stream.
                xw.Flush(); //这一步很关键

                // 流的位置复位
                stream.Position = 0;
                // 调用转换算法
                var dsig = new XmlDsigC14NTransform();
                // Inclusive C14N without comments drops the XML declaration and writes empty
                // elements as start and end pairs, e.g. "<a/>" becomes "<a></a>".
                dsig.LoadInput(stream);
                stream = (MemoryStream)dsig.GetOutput(typeof(Stream));

                //获取转换后的字符串
                byte[] bt = stream.ToArray();
                return Encoding.UTF8.GetString(bt, 0, bt.Length);
            }
            catch
            {
                // Malformed input or a failed transform is not logged; callers receive an empty
                // string instead of an exception.
                return string.Empty;
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// 电子签名对象序列化为Xml
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serialObject"></param>
        /// <param name="namepsaces"></param>
        /// <param name="omitXmlDeclaration"></param>
        /// <returns></returns>
        public static string SerializerToSignatureCert<T>(T serialObject, XmlSerializerNamespaces namepsaces, bool omitXmlDeclaration = false) where T : class
        {

            using var stream = new MemoryStream();
            // Tabs are used for indentation so callers can strip them with Replace; that also
            // removes any tab inside text values.
            var xmlWriterSettings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t",
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = omitXmlDeclaration
            };
            // The writer is disposed before reading so its buffered output reaches the stream.
            using (XmlWriter xmlWriter = XmlWriter.Create(stream, xmlWriterSettings))
            {
                XmlSerializer serializer = new XmlSerializer(serialObject.GetType());
                serializer.Serialize(xmlWriter, serialObject, namepsaces);
            }

            // The stream is rewound to the start, and the UTF-8 reader skips the byte order mark
            // the writer emitted.
            stream.Position = 0;
            using StreamReader streamReader = new StreamReader(stream, Encoding.UTF8);
            return streamReader.ReadToEnd();
        }
    }

}
