/*
 * Computes a QiNiu-style ETag for a local file. Files up to 4 MB are hashed whole with SHA-1 and
 * prefixed with the byte 0x16; larger files are read in 4 MB chunks whose SHA-1 digests are
 * concatenated in file order, hashed again and prefixed with 0x96. The resulting 21 bytes are
 * Base64-encoded with '+' and '/' swapped for '-' and '_'. A missing file yields an empty string.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace JalviRix.common
{
    /// <summary>
    /// 
    /// 
    /// 
    /// 七牛的ETAG生成规则如下：
    /// 先假设文件大小为fsize=4M*BLOCK_COUNT+T， BLOCK_COUNT≥0。 0<T≤4M
    /// 
    ///  注：T为文件大小除以4M的余数。
    /// 
    ///  Python示例：
    ///  
    ///  def _get_etag_by_hashs(hashs):
    ///      if len(hashs) == 1:
    ///          return base64.urlsafe_b64encode('\x16' + hashs[0])
    ///      hash = hashlib.sha1('\x99' + ''.join(hashs))
    ///      return base64.urlsafe_b64encode('\x96' + hash.digest())
    /// 
    /// （1） 对待上传文件，进行4M分块，最后一块T。如果bolck_count==0,令BLOCK_COUNT=1,T=0。
    /// 
    /// 
    ///   对每一个块1≤i≤BLOCK_COUNT，计算第i块的校验和τi = SHA-1(Blocki)
    ///   
    ///   注：Blocki表示第i块。
    ///   
    ///   
    /// （2） 将块的校验和字符串内容τi拼接, ETAG_BIN = τ1+τ2+...+τBLOCK_COUNT
    /// 
    /// 
    ///   注：τi是 20个BYTE的字符，拼接后，τ1+τ2+...+ τBLOCK_COUNT是20*BLOCK_COUNT 个BYTE的字符。
    ///   
    /// （3） 计算ETAG=SHA-1(ETAG_BIN) 。
    /// 
    ///   如文件小于4M，则令ETAG= 0x16+SHA-1(File);  
    ///   如文件等于4M的整数倍，则令ETAG= 0x96+SHA-1(ETAG_BIN) 。
    /// 
    /// （4） 转换ETAG。(URL SAFE BASE64 编码)
    /// 
    /// </summary>
    public class QETag
    {
        /// <summary>
        /// 4,194,304 bytes; a file of exactly this size still takes the single-hash branch.
        /// </summary>
        private static int CHUNK_SIZE = 1024 * 1024 * 4;//4M

        /// <summary>
        /// Returns a 20-byte SHA-1 digest, creating and disposing a hasher on each call.
        /// </summary>
        private static byte[] sha1(byte[] data)
        {
            using (SHA1 sha1Hasher = SHA1.Create())
            {
                return sha1Hasher.ComputeHash(data);
            }
        }

        /**
         * Encodes a byte array in base64 URL safe scheme.
         */
        private static string urlSafeBase64Encode(byte[] data)
        {
            //先base64加密为字符串
            string etagStr = Convert.ToBase64String(data);

            //改成URL SAFE字符。
            etagStr = etagStr.Replace('+', '-').Replace('/', '_');

            // Padding is left in place, but the 21-byte input is a multiple of 3 and encodes to 28
            // characters with no '='.
            return etagStr;
        }

        /// <summary>
        /// 计算etag
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
       public static string calcETag(string filePath)
       {
         if (!File.Exists(filePath))
         {
             // A missing path returns an empty string rather than throwing, and the stream is
             // never opened.
             return "";
         }
         string etag = "";
         // Declared outside the try so the finally block can close it if reading or hashing
         // throws.
         FileStream fileStream = null;
         try
         {
             //(1)以文件中读取的形式打开该文件，并取其文件的大小。
             fileStream = File.OpenRead(filePath);
             long fileLength = fileStream.Length;

             //(2)判断文件是大于4M还是小于等于4M，根据情况计算ETAG。
             if (fileLength <= CHUNK_SIZE)
             {
                 //(2.1)如果文件内容的长度小于等于4M，直接读取文件的所有的BYTE数据计算ETAG。
                 byte[] data = new byte[fileLength];
                 // The int cast is in range because this branch only runs for lengths up to 4 MB;
                 // an empty file hashes zero bytes here.
                 fileStream.Read(data, 0, (int)fileLength);

                 //(2.1.1)判断文件的SHA1
                 byte[] fileSha1 = sha1(data);

                 int sha1Len = fileSha1.Length;

                 //(2.1.2)使左0X16+SHA-1(File)
                 byte[] sha1Bytes = new byte[sha1Len + 1];
                 Array.Copy(fileSha1, 0, sha1Bytes, 1, sha1Len);
                 // The digest is copied in from index 1, leaving index 0 for the prefix byte.
                 sha1Bytes[0] = 0X16;

                 //(2.1.3)使用URL SAFE转换成ETAG
                 etag = urlSafeBase64Encode(sha1Bytes);
             }
             else
             {
                 //(2.2)文件大于4M，需要拆成小于等于4M的数据块，再计算。
                 //(2.2.1)计算分片数
                 int chunkCount = (int)(fileLength / CHUNK_SIZE);
                 if (fileLength % CHUNK_SIZE != 0)
                 {
                     // Rounds up: a 10 MB file of 10,485,760 bytes gives 2 full chunks plus a
                     // 2,097,152-byte remainder, so 3 chunks; exactly 8 MB gives 2.
                     chunkCount++;
                 }

                 //(2.2.2)计算每一个文件块的sha1值，并拼接。
                 byte[] etagBinary = new byte[0];
                 for (int i = 0; i < chunkCount; i++)
                 {
                     //(2.2.2.1)读取数据块数据
                     byte[] chunkData = new byte[CHUNK_SIZE];
                     // Read returns the number of bytes actually read; for the last chunk of the
                     // 10 MB example that is 2,097,152.
                     int chunkDataLen = fileStream.Read(chunkData, 0, CHUNK_SIZE);

                     //(2.2.2.2)在Chunk中，存储实际的数据长度。（文件块数据）
                     byte[] realChunk = new byte[chunkDataLen];
                     // Only the bytes read are hashed, so the unused tail of the 4 MB buffer does
                     // not affect the digest.
                     Array.Copy(chunkData, 0, realChunk, 0, chunkDataLen);

                     //(2.2.2.3)计算文件快的二进制数sha1值
                     byte[] chunkSha1 = sha1(realChunk);

                     //(2.2.2.4)把每一个文件快计算出的SHA1值，前后拼接起来。
                     byte[] tmp = new byte[chunkSha1.Length + etagBinary.Length];
                     Array.Copy(etagBinary, 0, tmp, 0, etagBinary.Length);
                     Array.Copy(chunkSha1, 0, tmp, etagBinary.Length, chunkSha1.Length);
                     // The buffer grows by 20 bytes per chunk, reaching 60 bytes after 3 chunks,
                     // with digests kept in file order.
                     etagBinary = tmp;
                 }

                 //(2.2.3) 计算整个文件的sha1值
                 byte[] etagSha1 = sha1(etagBinary);

                 //(2.2.4)使左0X96+SHA-1(File)
                 byte[] sha1Bytes = new byte[etagSha1.Length + 1];
                 Array.Copy(etagSha1, 0, sha1Bytes, 1, etagSha1.Length);
                 sha1Bytes[0] = 0x96;

                 //(2.2.5)使用URL SAFE转换成ETAG
                 etag = urlSafeBase64Encode(sha1Bytes);

             }

             //（3）关闭文件流
             fileStream.Close();
             // Nulled after the explicit close so the finally block does not close it a second
             // time.
             fileStream = null;
         }
         finally
         {
             if (fileStream != null)
             {
                 fileStream.Close();
             }
         }
         return etag;
       }
    }
}
