// 替身（stand-in）：UKey 卡是硬件设备，此处以软件卡代替。
// 卡内有自己生成的 RSA 密钥对与自签名证书（BouncyCastle），真实地签名、摘要、编码与验签；
// PIN 取自卡自己的设置（环境变量 UKEY_PIN，缺省 88888888），错误的 PIN 被拒绝，未校验 PIN 不能签名。
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Text;
using System.Text.RegularExpressions;

namespace Renlera.Core.SecureAPI
{
    public static class WSSPSecureAPI
    {
        const uint ErrPin = 0x0A000001, ErrNoLogin = 0x0A000002, ErrVerify = 0x0A000003;
        const string CardId = "SOFTCARD0001";
        static readonly string Pin = Environment.GetEnvironmentVariable("UKEY_PIN") ?? "88888888";
        static readonly Encoding Gb2312 = Encoding.GetEncoding("GB2312");
        static readonly AsymmetricCipherKeyPair Key;
        static readonly X509Certificate Cert;
        static bool pinVerified;

        static WSSPSecureAPI()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            Key = generator.GenerateKeyPair();
            var name = new X509Name("C=CN,O=示例跨境电商企业,OU=3301960001,CN=操作员");
            var certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(2));
            certGen.SetPublicKey(Key.Public);
            Cert = certGen.Generate(new Asn1SignatureFactory("SHA1WITHRSA", Key.Private));
        }

        static string Subject(DerObjectIdentifier oid) => Cert.SubjectDN.GetValueList(oid)[0];

        static uint Sign(byte[] data, out string base64, out byte[] signature)
        {
            base64 = string.Empty;
            signature = Array.Empty<byte>();
            if (!pinVerified)
                return ErrNoLogin;
            var signer = SignerUtilities.GetSigner("SHA1WITHRSA");
            signer.Init(true, Key.Private);
            signer.BlockUpdate(data, 0, data.Length);
            signature = signer.GenerateSignature();
            base64 = Convert.ToBase64String(signature);
            return 0;
        }

        public static uint SpcInitEnvEx() => 0;

        public static uint SpcClearEnv()
        {
            pinVerified = false;
            return 0;
        }

        public static uint SpcVerifyPIN(string pin)
        {
            pinVerified = pin == Pin;
            return pinVerified ? 0 : ErrPin;
        }

        public static uint SpcGetCardID(out string cardId)
        {
            cardId = CardId;
            return 0;
        }

        public static uint SpcGetCertNo(out string certNo)
        {
            certNo = Cert.SerialNumber.ToString(16);
            return 0;
        }

        public static uint SpcGetEntID(out string entId)
        {
            entId = Subject(X509Name.OU);
            return 0;
        }

        public static uint SpcGetEntName(out string entName)
        {
            entName = Subject(X509Name.O);
            return 0;
        }

        public static uint SpcGetUName(out string uName)
        {
            uName = Subject(X509Name.CN);
            return 0;
        }

        public static uint SpcGetDevAsymAlgoFlag(out ulong algoType)
        {
            algoType = 0x0010000;
            return 0;
        }

        public static uint SpcGetSignCert(out string certBase64, out byte[] certDer)
        {
            certDer = Cert.GetEncoded();
            certBase64 = Convert.ToBase64String(certDer);
            return 0;
        }

        public static uint SpcSHA1Digest(string data, out string base64, out byte[] digest)
        {
            digest = DigestUtilities.CalculateDigest("SHA1", Gb2312.GetBytes(data));
            base64 = Convert.ToBase64String(digest);
            return 0;
        }

        public static uint SpcSignData(string data, out string base64, out byte[] signature) =>
            Sign(Gb2312.GetBytes(data), out base64, out signature);

        public static uint SpcSignBytesData(byte[] data, out string base64, out byte[] signature) =>
            Sign(data, out base64, out signature);

        /// <summary>签名一段 Base64(PEM) 编码的数据，返回 Base64 编码的签名</summary>
        public static uint SpcSignPemData(string pemData, out string base64) =>
            Sign(Convert.FromBase64String(pemData), out base64, out _);

        public static uint SpcEncodePEM(string data, out string base64)
        {
            base64 = Convert.ToBase64String(Gb2312.GetBytes(data));
            return 0;
        }

        public static uint SpcDecodePEM(string base64, out string data, out byte[] bytes)
        {
            bytes = Convert.FromBase64String(base64);
            data = Gb2312.GetString(bytes);
            return 0;
        }

        /// <summary>以证书（Base64 或带 PEM 头尾）的公钥验证对数据的 Base64 签名</summary>
        public static uint SpcVerifySignData(string certPem, string data, string signPem)
        {
            var cert = new X509CertificateParser().ReadCertificate(
                Convert.FromBase64String(Regex.Replace(certPem, "-----[^-]+-----|\\s", "")));
            var verifier = SignerUtilities.GetSigner("SHA1WITHRSA");
            verifier.Init(false, cert.GetPublicKey());
            byte[] bytes = Gb2312.GetBytes(data);
            verifier.BlockUpdate(bytes, 0, bytes.Length);
            return verifier.VerifySignature(Convert.FromBase64String(signPem)) ? 0 : ErrVerify;
        }
    }
}
