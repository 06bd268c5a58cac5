// 替身（stand-in）：加密机（HSM）是硬件设备，此处以软件代替。
// 每个密钥下标一对 SM2 密钥（进程内首次使用时生成），Sm2Sign 用 BouncyCastle 真实签名（DER 编码）。
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Security;

namespace SWSignAPI
{
    public class SWResult
    {
        public int code;
        public string msg = "";
        public byte[] data = Array.Empty<byte>();
    }

    public class SWHSM
    {
        static readonly Dictionary<int, AsymmetricCipherKeyPair> Keys = new();
        internal bool Opened;

        public SWResult OpenDevice()
        {
            Opened = true;
            return new SWResult();
        }

        internal static AsymmetricCipherKeyPair KeyPair(int keyIndex)
        {
            lock (Keys)
            {
                if (!Keys.TryGetValue(keyIndex, out var pair))
                {
                    var generator = new ECKeyPairGenerator();
                    generator.Init(new ECKeyGenerationParameters(GMObjectIdentifiers.sm2p256v1, new SecureRandom()));
                    Keys[keyIndex] = pair = generator.GenerateKeyPair();
                }
                return pair;
            }
        }

        /// <summary>导出该密钥下标的 SM2 签名公钥</summary>
        public ECPublicKeyParameters ExportSignPublicKey(int keyIndex) => (ECPublicKeyParameters)KeyPair(keyIndex).Public;
    }

    public class SignSm2
    {
        readonly SWHSM hsm;

        public SignSm2(SWHSM hsm) => this.hsm = hsm;

        public SWResult Sm2Sign(byte[] data, string base64cert, int keyIndex)
        {
            if (!hsm.Opened)
                return new SWResult { code = 1, msg = "设备未打开" };
            var signer = new SM2Signer();
            signer.Init(true, new ParametersWithRandom(SWHSM.KeyPair(keyIndex).Private, new SecureRandom()));
            signer.BlockUpdate(data, 0, data.Length);
            return new SWResult { data = signer.GenerateSignature() };
        }
    }
}
