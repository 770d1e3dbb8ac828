/*
 * Wraps RSACryptoServiceProvider for RSA work on strings: PKCS#1 v1.5 encryption and decryption,
 * SHA-1 signing and verification, and key-pair generation. With BouncyCastle it also converts
 * between .NET XML keys and the Base64 DER encodings (PKCS#8 private, X.509 SubjectPublicKeyInfo
 * public) used on Java platforms. Text is always UTF-8 and binary output is standard Base64. Each
 * call builds a fresh provider from the key string it is given, so nothing is shared between
 * calls. encrypt, decrypt and sign log and rethrow, verifySign logs and returns false, and the
 * converters do not catch at all.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using log4net;
using System.Reflection;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace JalviRix.security.rsa
{
    internal class RSAUtil4CS
    {
        /// <summary>
        /// log4net 获取日志对象
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// RSA加密
        /// </summary>
        /// <param name="xmlPublicKey">RSA算法公钥(.NET格式,.xml)</param>
        /// <param name="plainText2Encrypt">待加密字符串</param>
        /// <returns>经base64处理后的加密字符</returns>
        protected internal static string encrypt(string xmlPublicKey, string plainText2Encrypt)
        {
            try
            {
                // Encrypt uses PKCS#1 v1.5, so the plaintext may be at most the key length in
                // bytes minus 11. For a 1024-bit key that is 117 UTF-8 bytes; longer input throws
                // into the catch. Malformed XML in FromXmlString also ends there.
                RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
                //使用公钥初始化要加密的RSA实例
                rsaCryptoServiceProvider.FromXmlString(xmlPublicKey);
                //待加密字符串转为Byte数组
                Byte[] plainText4BytesArray = Encoding.UTF8.GetBytes(plainText2Encrypt);
                //对给定数据执行 RSA 加密,使用 PKCS#1 v1.5 填充
                Byte[] encryptResult = rsaCryptoServiceProvider.Encrypt(plainText4BytesArray, false);
                //Byte[]经base64处理后的加密字符串
                string base64EncryptText = Convert.ToBase64String(encryptResult);
                // The ciphertext is always as long as the key, so a 1024-bit key gives 128 bytes,
                // or 172 Base64 characters.
                return base64EncryptText;
            }
            catch (Exception e)
            {
                log.Error("RSA加密异常：", e);
                throw e;
            }
        }

        /// <summary>
        /// RSA解密
        /// </summary>
        /// <param name="xmlPrivateKey">RSA算法私钥(.NET格式,.xml)</param>
        /// <param name="base64Text2Decrypt">经base64处理后的待解密字符串</param>
        /// <returns>解密后的明文字符串</returns>
        protected internal static string decrypt(string xmlPrivateKey, string base64Text2Decrypt)
        {
            try
            {
                RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
                //使用私钥初始化要解密的RSA实例
                rsaCryptoServiceProvider.FromXmlString(xmlPrivateKey);

                //将base64处理过的字符串解密为Byte[]
                Byte[] encryptTextBytes = Convert.FromBase64String(base64Text2Decrypt);
                // The XML must hold the private parts, as ToXmlString(true) produces. A
                // public-only key, a key that does not match, or damaged data makes Decrypt throw,
                // and that is logged and rethrown.
                Byte[] plainTextBytes = rsaCryptoServiceProvider.Decrypt(encryptTextBytes, false);
                // The bytes are read back as UTF-8, matching encrypt.
                string plainText = Encoding.UTF8.GetString(plainTextBytes);
                return plainText;
            }
            catch (Exception e)
            {
                log.Error("RSA解密异常：", e);
                throw e;
            }
        }


        /// <summary>
        /// 使用私钥数据签名
        /// </summary>
        /// <param name="xmlPrivateKey">RSA算法私钥(.NET格式,.xml)</param>
        /// <param name="plainText2Sign">待签名字符串</param>
        /// <returns>经BASE64编码的数字签名</returns>
        protected internal static string sign(string xmlPrivateKey, string plainText2Sign)
        {
            try
            {
                //待签名字符串转为Byte数组
                Byte[] plainText4BytesArray = Encoding.UTF8.GetBytes(plainText2Sign);
                RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
                //使用私钥初始化要签名的RSA实例
                rsaCryptoServiceProvider.FromXmlString(xmlPrivateKey);
                //使用 SHA-1
                Byte[] signBytes = rsaCryptoServiceProvider.SignData(plainText4BytesArray, new SHA1CryptoServiceProvider());
                // The signature is as long as the key and is encoded as Base64. verifySign only
                // accepts it with the same UTF-8 text and SHA-1.
                return Convert.ToBase64String(signBytes);
            }
            catch (Exception e)
            {
                log.Error("RSA签名异常：", e);
                throw e;
            }
        }
        
        /// <summary>
        /// 用公钥数据验证签名
        /// </summary>
        /// <param name="xmlPublicKey">RSA算法公钥(.NET格式,.xml)</param>
        /// <param name="plainText2VerifySign">待验证且已签名的明文字符串</param>
        /// <param name="base64Sign">经BASE64编码的数字签名</param>
        /// <returns>是否匹配</returns>
        protected internal static bool verifySign(string xmlPublicKey,string plainText2VerifySign,string base64Sign)
        {
            try
            {
                // Every failure here (bad XML, bad Base64, wrong key) is logged and reported as
                // false. A caller therefore cannot tell malformed input from a signature that does
                // not match.
                RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
                //使用公钥初始化要验证签名的RSA实例
                rsaCryptoServiceProvider.FromXmlString(xmlPublicKey);

                //待验证字符串转为Byte数组
                Byte[] plainText4BytesArray = Encoding.UTF8.GetBytes(plainText2VerifySign);
                Byte[] signData = Convert.FromBase64String(base64Sign);
                return rsaCryptoServiceProvider.VerifyData(plainText4BytesArray, new SHA1CryptoServiceProvider(), signData);
            }
            catch (Exception e)
            {
                log.Error("RSA校验签名异常：", e);
                return false;
            }
        }

        /// <summary>
        /// 使用.NET平台的RSACryptoServiceProvider()创建RSA算法密钥
        /// </summary>
        protected internal static KeyValuePair<string, string> createRSAKey4DotNet(int size)
        {
            // size is the modulus length in bits; HWHTTPSecurityConfig passes 1024. The pair comes
            // back with Key holding the public-only XML and Value holding the full XML.
            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(size);
            string privateKey = rsaCryptoServiceProvider.ToXmlString(true);//包含了公钥与私钥
            string publicKey = rsaCryptoServiceProvider.ToXmlString(false);//只有公钥

            return new KeyValuePair<string, string>(publicKey, privateKey);
        }

        /// <summary>
        /// 密钥格式转换JAVA->DotNet
        /// </summary>
        /// <param name="privateKey">普通格式私钥Base64字符串</param>
        /// <returns>xml格式私钥</returns>
        protected internal static string convertPrivateKeyJava2DotNet(string privateKey)
        {
            // Expects Base64 of a PKCS#8 private key. The cast throws InvalidCastException unless
            // the key is an RSA key with CRT parts. Nothing here catches, so every failure reaches
            // the caller.
            Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters rsaPrivateCrtKeyParameters = (Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey));
            // ToByteArrayUnsigned drops the sign byte a positive BigInteger may carry, giving the
            // unsigned big-endian values the XML form expects. Exponent is the public exponent,
            // QInv fills InverseQ and D takes the private exponent.
            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q><DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>", new object[]
            {
                Convert.ToBase64String(rsaPrivateCrtKeyParameters.Modulus.ToByteArrayUnsigned()),
                Convert.ToBase64String(rsaPrivateCrtKeyParameters.PublicExponent.ToByteArrayUnsigned()),
                Convert.ToBase64String(rsaPrivateCrtKeyParameters.P.ToByteArrayUnsigned()),
                Convert.ToBase64String(rsaPrivateCrtKeyParameters.Q.ToByteArrayUnsigned()),
                Convert.ToBase64String(rsaPrivateCrtKeyParameters.DP.ToByteArrayUnsigned()),
                Convert.ToBase64String(rsaPrivateCrtKeyParameters.DQ.ToByteArrayUnsigned()),
                Convert.ToBase64String(rsaPrivateCrtKeyParameters.QInv.ToByteArrayUnsigned()),
                Convert.ToBase64String(rsaPrivateCrtKeyParameters.Exponent.ToByteArrayUnsigned())
            });
        }

        /// <summary>
        /// 密钥格式转换DotNet->JAVA
        /// </summary>
        /// <param name="xmlPrivateKey">xml格式私钥string</param>
        /// <returns>普通格式私钥Base64字符串</returns>
        protected internal static string convertPrivateKeyDotNet2Java(string xmlPrivateKey)
        {
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(xmlPrivateKey);
            // Sign 1 reads each decoded value as an unsigned magnitude, so a leading high bit is
            // not taken as negative. A missing element leaves [0] null, and InnerText then throws.
            Org.BouncyCastle.Math.BigInteger modulus = new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(xmlDocument.DocumentElement.GetElementsByTagName("Modulus")[0].InnerText));
            Org.BouncyCastle.Math.BigInteger publicExponent = new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(xmlDocument.DocumentElement.GetElementsByTagName("Exponent")[0].InnerText));
            Org.BouncyCastle.Math.BigInteger exponent = new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(xmlDocument.DocumentElement.GetElementsByTagName("D")[0].InnerText));
            Org.BouncyCastle.Math.BigInteger p = new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(xmlDocument.DocumentElement.GetElementsByTagName("P")[0].InnerText));
            Org.BouncyCastle.Math.BigInteger q = new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(xmlDocument.DocumentElement.GetElementsByTagName("Q")[0].InnerText));
            Org.BouncyCastle.Math.BigInteger dP = new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(xmlDocument.DocumentElement.GetElementsByTagName("DP")[0].InnerText));
            Org.BouncyCastle.Math.BigInteger dQ = new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(xmlDocument.DocumentElement.GetElementsByTagName("DQ")[0].InnerText));
            Org.BouncyCastle.Math.BigInteger qInv = new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(xmlDocument.DocumentElement.GetElementsByTagName("InverseQ")[0].InnerText));
            Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters parameters = new Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters(modulus, publicExponent, exponent, p, q, dP, dQ, qInv);
            // The parameters are wrapped in a PKCS#8 PrivateKeyInfo and encoded;
            // convertPrivateKeyJava2DotNet reads that form back.
            PrivateKeyInfo privateKeyInfo = Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(parameters);
            byte[] serializedPrivateBytes = privateKeyInfo.ToAsn1Object().GetEncoded();
            return Convert.ToBase64String(serializedPrivateBytes);
        }

        /// <summary>
        /// 密钥格式转换JAVA->DotNet
        /// </summary>
        /// <param name="publicKey">普通格式公钥Base64字符串</param>
        /// <returns>xml格式公钥</returns>
        protected internal static string convertPublicKeyJava2DotNet(string publicKey)
        {
            // Expects Base64 of an X.509 SubjectPublicKeyInfo. HWHTTPSecurity passes the server
            // key it rebuilt from the response headers.
            Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters rsaKeyParameters = (Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>", Convert.ToBase64String(rsaKeyParameters.Modulus.ToByteArrayUnsigned()), Convert.ToBase64String(rsaKeyParameters.Exponent.ToByteArrayUnsigned()));
        }

        /// <summary>
        /// 密钥格式转换DotNet->JAVA
        /// </summary>
        /// <param name="xmlPublicKey">xml格式公钥string</param>
        /// <returns>普通格式公钥Base64字符串</returns>
        protected internal static string convertPublicKeyDotNet2Java(string xmlPublicKey)
        {
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(xmlPublicKey);
            // Both values are read as unsigned magnitudes, as in the private-key conversion. A
            // missing element throws.
            Org.BouncyCastle.Math.BigInteger modulus = new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(xmlDocument.DocumentElement.GetElementsByTagName("Modulus")[0].InnerText));
            Org.BouncyCastle.Math.BigInteger publicExponent = new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(xmlDocument.DocumentElement.GetElementsByTagName("Exponent")[0].InnerText));
            // false marks these parameters as a public key.
            Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters parameters = new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false, modulus, publicExponent);
            SubjectPublicKeyInfo publicKeyInfo = Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(parameters);
            // A DER-encoded SubjectPublicKeyInfo, the form convertPublicKeyJava2DotNet accepts, so
            // the two methods round-trip.
            byte[] serializedPublicBytes = publicKeyInfo.ToAsn1Object().GetDerEncoded();
            return Convert.ToBase64String(serializedPublicBytes);
        }

    }
}
