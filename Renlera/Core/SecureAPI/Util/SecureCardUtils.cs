/*
 * Wraps each native WSSPSecureAPI security-card call into a ResultValue. A nonzero return code
 * becomes IsSuccess false, with that Code and a fixed Chinese message, and is also logged through
 * Serilog. On success, string outputs go into Message and byte-array outputs into Value. Most
 * methods also catch exceptions and report a generic internal-error message. GetSM3Digest is
 * computed locally with BouncyCastle instead of on the card. SignatureCert.DoSign chains several
 * of these methods (PIN check, digest, signing, certificate number and certificate) and reads only
 * IsSuccess and Message.
 */
using Org.BouncyCastle.Crypto.Digests;
using Serilog;
using System.Text;

namespace Renlera.Core.SecureAPI.Util
{
    public class SecureCardUtils
    {
        /// <summary>
        /// 获取卡号
        /// </summary>
        /// <returns></returns>
        public static ResultValue SpcGetCardId()
        {
            // Created before the try so the catch block can fill in and return the same object.
            ResultValue resultValue = new();
            try
            {
                // On success the card id is returned in Message, not Value, and Code stays 0.
                uint ret = WSSPSecureAPI.SpcGetCardID(out var info);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("获取卡号失败！错误代码：" + ret);
                    // Each failure path returns a fresh object carrying the native code, which is
                    // the only way callers can tell which card error occurred.
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "获取卡号失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = info;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                // The exception path leaves Code at 0, so IsSuccess false with Code 0 means an
                // exception was thrown, not a card error.
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 校验密码
        /// </summary>
        /// <param name="passwd"></param>
        /// <returns></returns>
        public static ResultValue SpcVerifyPin(string passwd)
        {
            //发送数据
            WSSPSecureAPI.SpcGetEntName(out string enName);
            // This method has no try/catch, so exceptions from the native calls reach the caller;
            // DoSign's outer catch handles them there.
            var ret = WSSPSecureAPI.SpcVerifyPIN(passwd);
            if (ret != 0)
            {
                Log.Warning("校验用户密码失败！错误代码：" + ret);
                return new ResultValue { IsSuccess = false, Code = ret, Message = "校验用户密码失败！" };
            }
            // Success carries no card data, only a fixed confirmation text in Message.
            ResultValue resultValue = new ResultValue { IsSuccess = true };
            resultValue.Message = "密码校验成功";
            return resultValue;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static ResultValue GetDevAsymAlgoFlag()
        {
            var resultValue = new ResultValue();
            try
            {
                // The flag comes back as a ulong and is compared against exactly one value below.
                var ret = WSSPSecureAPI.SpcGetDevAsymAlgoFlag(out ulong algoType);
                if (ret != 0)
                {
                    Log.Warning("获取设备算法标识失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "获取设备算法标识失败！" };
                }
                resultValue.IsSuccess = true;

                // Only the exact flag 0x0020100 is reported as SM2; every other flag is reported
                // as RSA with 0x0010000. Value holds a boxed int, not a ulong, so callers unboxing
                // it must use int.
                if (algoType == 0x0020100)
                {
                    resultValue.Message = "SM2";
                    resultValue.Value = 0x0020100;
                }
                else
                {
                    resultValue.Message = "RSA";
                    resultValue.Value = 0x0010000;
                }

                return resultValue;

            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 获取卡中证书编码
        /// </summary>
        /// <returns></returns>
        public static ResultValue SpcGetCertNo()
        {
            ResultValue resultValue = new();
            try
            {
                // The certificate number string becomes Message; DoSign puts it into KeyInfo as
                // KeyName.
                uint ret = WSSPSecureAPI.SpcGetCertNo(out string certNo);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("获取签名证书号失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "获取签名证书号失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = certNo;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 返回签名证书内容
        /// </summary>
        /// <returns></returns>
        public static ResultValue SpcGetSignCert()
        {
            ResultValue resultValue = new();
            try
            {
                // Both outputs are kept: the text form in Message, which DoSign uses as the
                // X509Certificate content, and the byte array in Value.
                uint ret = WSSPSecureAPI.SpcGetSignCert(out string retSzInfo, out byte[] certDer);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("获取证书内容失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "获取证书内容失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = retSzInfo;
                resultValue.Value = certDer;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 取文件的SHA值
        /// </summary>
        /// <param name="szInfo"></param>
        /// <returns></returns>
        public static ResultValue SpcSha1Digest(string szInfo)
        {
            ResultValue resultValue = new();
            try
            {
                // The digest is computed by the native library; its string form goes in Message
                // and its bytes in Value.
                uint ret = WSSPSecureAPI.SpcSHA1Digest(szInfo, out string retSzInfo, out byte[] shaDem);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("获取文件的SHA值失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "获取文件的SHA值失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = retSzInfo;
                resultValue.Value = shaDem;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 国密SM3加摘要值
        /// </summary>
        /// <param name="szInfo"></param>
        /// <returns></returns>
        public static ResultValue GetSM3Digest(string szInfo)
        {
            ResultValue resultValue = new();
            try
            {
                // The text is hashed as UTF-8, so the same characters give the same digest
                // whatever their original file encoding was.
                byte[] bytes = Encoding.UTF8.GetBytes(szInfo);
                //国密sm3提取摘要
                SM3Digest sm3 = new SM3Digest();
                // SM3 always produces 32 bytes; Base64 of 32 bytes is 44 characters ending in one
                // '='.
                byte[] shaDem = new byte[32];
                sm3.BlockUpdate(bytes, 0, bytes.Length);
                sm3.DoFinal(shaDem, 0);

                resultValue.IsSuccess = true;
                // No native call is made here, so this method never fails with a nonzero Code, and
                // Value stays null; DoSign writes this Base64 string into SignedInfo's
                // DigestValue.
                resultValue.Message = Convert.ToBase64String(shaDem);

                return resultValue;

            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 采用证书私钥对一段数据加签（数据类型为 GB2312 编码，长度由应用确保不超过 4K 字节）
        /// </summary>
        /// <param name="inData"></param>
        /// <returns></returns>
        public static ResultValue SpcSignData(string inData)
        {
            ResultValue resultValue = new();
            try
            {
                // The signature's string form goes in Message, which DoSign places in
                // SignatureValue; the raw signature bytes go in Value.
                uint ret = WSSPSecureAPI.SpcSignData(inData, out string retSzInfo, out byte[] signData);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("文件加签失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "文件加签失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = retSzInfo;
                resultValue.Value = signData;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }
        /// <summary>
        /// Byte-array counterpart of SpcSignData with identical result layout and messages, so the
        /// log does not show which of the two failed.
        /// </summary>
        public static ResultValue SpcSignBytesData(byte[] inData)
        {
            ResultValue resultValue = new();
            try
            {
                // The input bytes are handed to the card unchanged, with no text encoding step.
                uint ret = WSSPSecureAPI.SpcSignBytesData(inData, out string retSzInfo, out byte[] signData);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("文件加签失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "文件加签失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = retSzInfo;
                resultValue.Value = signData;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// PEM编码
        /// </summary>
        /// <param name="inPemData"></param>
        /// <returns></returns>
        public static ResultValue SpcSignPemData(string inPemData)
        {
            ResultValue resultValue = new();
            try
            {
                // This call has only a string output, so Value stays null on success.
                uint ret = WSSPSecureAPI.SpcSignPemData(inPemData, out string retSzInfo);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("PEM编码失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "PEM编码失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = retSzInfo;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 获取卡中企业编码（从证书中提取）
        /// </summary>
        /// <returns></returns>
        public static ResultValue SpcGetEntId()
        {
            ResultValue resultValue = new();
            try
            {
                // The enterprise id string goes in Message.
                uint ret = WSSPSecureAPI.SpcGetEntID(out string entId);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("获取企业编号失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "获取企业编号失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = entId;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 获取卡中企业名称（从证书中提取）
        /// </summary>
        /// <returns></returns>
        public static ResultValue SpcGetEntName()
        {
            ResultValue resultValue = new();
            try
            {
                // Same pattern: the enterprise name string goes in Message.
                uint ret = WSSPSecureAPI.SpcGetEntName(out string entName);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("获取企业名称失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "获取企业名称失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = entName;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 获取操作人姓名（从证书中提取）
        /// </summary>
        /// <returns></returns>
        public static ResultValue SpcGetUName()
        {
            ResultValue resultValue = new();
            try
            {
                // The operator name string goes in Message.
                uint ret = WSSPSecureAPI.SpcGetUName(out string uName);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("获取操作人姓名失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "获取操作人姓名失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = uName;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 对一段数据进行 BASE64 编码
        /// </summary>
        /// <param name="inData"></param>
        /// <returns></returns>
        public static ResultValue SpcEncodePem(string inData)
        {
            ResultValue resultValue = new();
            try
            {
                // Encodes the text through the card library; the encoded string is returned in
                // Message, and the log text matches SpcSignPemData's.
                uint ret = WSSPSecureAPI.SpcEncodePEM(inData, out string retSzInfo);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("PEM编码失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "PEM编码失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = retSzInfo;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 采用一个有效证书对一段数据（该段数据必须是证书公钥相应的私钥签名所得，数据类型为 GB2312 编码，长度由应用确保不超过 4K 字节）进行验证
        /// </summary>
        /// <param name="certDataPEM"></param>
        /// <param name="inData"></param>
        /// <param name="signDataPEM"></param>
        /// <returns></returns>
        public static ResultValue SpcVerifySignData(string certDataPEM, string inData, string signDataPEM)
        {
            ResultValue resultValue = new();
            try
            {
                // There is no output data: a valid signature yields IsSuccess true with Message
                // and Value left null.
                uint ret = WSSPSecureAPI.SpcVerifySignData(certDataPEM, inData, signDataPEM);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("校验签名失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "校验签名失败！" };
                }
                resultValue.IsSuccess = true;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 对一段经过 BASE64 编码的数据进行还原
        /// </summary>
        /// <param name="inData"></param>
        /// <returns></returns>
        public static ResultValue SpcDecodePem(string inData)
        {
            ResultValue resultValue = new();
            try
            {
                // The decoded text goes in Message and the decoded bytes in Value.
                uint ret = WSSPSecureAPI.SpcDecodePEM(inData, out string retSzInfo, out byte[] decodePEM);
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("PEM解码失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "PEM解码失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = retSzInfo;
                resultValue.Value = decodePEM;

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 初始化加密卡
        /// </summary>
        /// <returns></returns>
        public static ResultValue SpcInitEnvEx()
        {
            ResultValue resultValue = new();
            try
            {
                // Success carries only a fixed confirmation text.
                uint ret = WSSPSecureAPI.SpcInitEnvEx();
                //发送数据
                if (ret != 0)
                {
                    Log.Warning("初始化卡失败！错误代码：" + ret);
                    return new ResultValue { IsSuccess = false, Code = ret, Message = "初始化卡失败！" };
                }
                resultValue.IsSuccess = true;
                resultValue.Message = "初始化成功";

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

        /// <summary>
        /// 关闭加密卡
        /// </summary>
        /// <returns></returns>
        public static ResultValue SpcClearEnv()
        {
            ResultValue resultValue = new();
            try
            {
                // Unlike the other wrappers, a nonzero code here is not copied into Code; the
                // result has IsSuccess false and Code 0, so the native error appears only in the
                // log.
                uint ret = WSSPSecureAPI.SpcClearEnv();
                //发送数据
                if (ret != 0)
                {
                    resultValue.IsSuccess = false;
                    resultValue.Message = "关闭卡失败";
                    Log.Warning("关闭卡失败！错误代码：" + ret);
                }
                else
                {
                    resultValue.IsSuccess = true;
                    resultValue.Message = "关闭卡成功";
                }

                return resultValue;
            }
            catch (Exception ex)
            {
                resultValue.IsSuccess = false;
                resultValue.Message = "Cus:发生了内部错误.";
                Log.Warning(ex.ToString());
                return resultValue;
            }
        }

    }
}
