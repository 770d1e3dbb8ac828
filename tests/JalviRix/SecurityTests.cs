/*
 * Exercises the RSA, AES and hashing helpers as black boxes. Each test generates fresh keys,
 * passes them through the format conversions, and then encrypts, signs and verifies with them. The
 * response test builds a body by hand in the layout decryptResponseBody reads. The QETag theory
 * writes files of chosen sizes into a scratch folder and compares their hashes against fixed
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JalviRix.common;
using JalviRix.core.rest;
using JalviRix.security;
using JalviRix.security.aes;
using JalviRix.security.rsa;
using Xunit;

namespace Tests.JalviRix
{
    public class SecurityTests
    {
        [Fact]
        public void KeysSurviveTheConversionToJavaAndBack()
        {
            // Key holds the public key and Value the private key, as the encrypt and sign calls
            // below use them; 1024 bits keeps key generation quick.
            KeyValuePair<string, string> keys = RSAUtil4CS.createRSAKey4DotNet(1024);
            // Each key goes from the .NET format to the Java format and back; the asserts pass
            // only if the converted keys still work as a pair.
            string publicKey = RSAUtil4CS.convertPublicKeyJava2DotNet(RSAUtil4CS.convertPublicKeyDotNet2Java(keys.Key));
            string privateKey = RSAUtil4CS.convertPrivateKeyJava2DotNet(RSAUtil4CS.convertPrivateKeyDotNet2Java(keys.Value));

            Assert.Equal("plain text", RSAUtil4CS.decrypt(privateKey, RSAUtil4CS.encrypt(publicKey, "plain text")));
            Assert.True(RSAUtil4CS.verifySign(publicKey, "signed", RSAUtil4CS.sign(privateKey, "signed")));
        }

        [Fact]
        public void AnEncryptedRequestBodyOpensWithTheServerKey()
        {
            KeyValuePair<string, string> serverKeys = RSAUtil4CS.createRSAKey4DotNet(1024);

            // The body is encrypted for the server's public key, and the RestClientTests helper
            // must recover it with the matching private key; the non-ASCII name checks that the
            // text encoding survives the round trip.
            string body = HWHTTPSecurity.encryptRequestBody("{\"name\":\"中文\"}", serverKeys.Key);

            Assert.Equal("{\"name\":\"中文\"}", RestClientTests.DecryptRequestBody(body, serverKeys.Value));
        }

        [Fact]
        public void AResponseBodyIsDecryptedOnlyWithAValidSignatureAndRCode()
        {
            KeyValuePair<string, string> serverKeys = RSAUtil4CS.createRSAKey4DotNet(1024);
            string key = AESUitl4CS.getRandom16LengthString();
            // The body is the fixed prefix, then the random AES key RSA-encrypted for the client's
            // configured public key, then "=", then the JSON AES-encrypted with that key as both
            // key and IV, each part made URL-safe.
            string signedPart = "HWResponseBody"
                + URLSafeBase64Util.encodeBase64String2SafeUrl(RSAUtil4CS.encrypt(HWHTTPSecurityConfig.clientXmlPublicKey, key)) + "="
                + URLSafeBase64Util.encodeBase64String2SafeUrl(AESUitl4CS.encrypt("{\"ok\":true}", key, key));
            string instanceId = HWRestExecutor.HWREST_CLIENT_INSTANCE_ID;
            // rCode is the instance id, "#", and the MD5 of the AES key followed by the instance
            // id, Base64-encoded and then made URL-safe.
            string rCode = URLSafeBase64Util.encodeBase64String2SafeUrl(Convert.ToBase64String(Encoding.UTF8.GetBytes(
                instanceId + "#" + HWStringUtil.getMD5String(Encoding.UTF8, key + instanceId))));
            // The signature covers whatever string is passed in. response(signedPart) signs the
            // real payload, while response("something else") gives a well-formed body whose
            // signature does not match it.
            Func<string, string> response = signed => signedPart + "#" + URLSafeBase64Util.encodeBase64String2SafeUrl(RSAUtil4CS.sign(serverKeys.Value, signed));

            Assert.Equal("{\"ok\":true}", HWHTTPSecurity.decryptResponseBody(response(signedPart), HWHTTPSecurityConfig.clientXmlPrivateKey, serverKeys.Key, rCode));
            // Assert.Throws requires exactly System.Exception, not a subclass, and the message
            // must contain the signature-failure text.
            Exception badSignature = Assert.Throws<Exception>(() =>
                HWHTTPSecurity.decryptResponseBody(response("something else"), HWHTTPSecurityConfig.clientXmlPrivateKey, serverKeys.Key, rCode));
            Assert.Contains("响应体签名校验失败", badSignature.Message);
        }

        [Fact]
        public void SignatureCheckTellsGenuineFromForged()
        {
            KeyValuePair<string, string> keys = RSAUtil4CS.createRSAKey4DotNet(1024);
            string javaPublicKey = RSAUtil4CS.convertPublicKeyDotNet2Java(keys.Key);
            string signature = RSAUtil4CS.sign(keys.Value, "licence text");

            // vs takes the Java-format public key. Each forged case (one extra character, a
            // non-key string, an empty signature) must return false rather than throw.
            Assert.True(HWRISec.vs(javaPublicKey, "licence text", signature));
            Assert.False(HWRISec.vs(javaPublicKey, "licence text!", signature));
            Assert.False(HWRISec.vs("not a key", "licence text", signature));
            Assert.False(HWRISec.vs(javaPublicKey, "licence text", ""));
        }

        [Theory]
        [InlineData(3, "FqmZPjZHBoFquj4lcXhQwmyc0Nid")]
        [InlineData(4 * 1024 * 1024, "FivMvS848VwT631aif2dhfWV4jvD")]
        [InlineData(4 * 1024 * 1024 + 1, "lhCFgki5yzon0rjN9uJusf6qtsF6")]
        public void QETagFollowsTheFourMegabyteBlockRule(int size, string expected)
        {
            using (ScratchFolder folder = new ScratchFolder())
            {
                string file = Path.Combine(folder.Path, "data");
                // The 3-byte case holds "abc". The other files are zero-filled, so only their
                // length matters: exactly one 4 MiB block, or one byte past it, which starts a
                // second block.
                File.WriteAllBytes(file, size == 3 ? Encoding.ASCII.GetBytes("abc") : new byte[size]);

                Assert.Equal(expected, QETag.calcETag(file));
                // A missing file yields an empty string instead of an exception.
                Assert.Equal("", QETag.calcETag(file + ".missing"));
            }
        }
    }
}
