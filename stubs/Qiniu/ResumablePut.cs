// Stand-in for the object-store SDK's resumable upload (Qiniu.IO.Resumable), which no registry
// here serves: only the members that this project calls. The "bucket" is the folder named by the
// environment variable QINIU_BUCKET_DIR; a file is stored there under its key, block by block.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Qiniu.RPC;

namespace Qiniu.IO.Resumable
{
    public class Settings
    {
        /// <summary>Bytes written at a time within a block.</summary>
        public int ChunkSize { get; set; }
        /// <summary>Attempts to store one block before the upload fails.</summary>
        public int TryTimes { get; set; }

        public Settings(int chunkSize, int tryTimes)
        {
            ChunkSize = chunkSize;
            TryTimes = tryTimes;
        }
    }

    public class PutNotifyEvent : EventArgs
    {
        public int BlkIdx { get; set; }
    }

    public class PutNotifyErrorEvent : EventArgs
    {
        public int BlkIdx { get; set; }
        public string Error { get; set; }
    }

    public class ResumablePutExtra
    {
        /// <summary>Raised after each stored block.</summary>
        public event EventHandler<PutNotifyEvent> Notify;
        /// <summary>Raised after each failed attempt to store a block.</summary>
        public event EventHandler<PutNotifyErrorEvent> NotifyErr;

        internal void OnNotify(object sender, int blockIndex)
        {
            Notify?.Invoke(sender, new PutNotifyEvent { BlkIdx = blockIndex });
        }

        internal void OnNotifyErr(object sender, int blockIndex, string error)
        {
            NotifyErr?.Invoke(sender, new PutNotifyErrorEvent { BlkIdx = blockIndex, Error = error });
        }
    }

    public class ResumablePut
    {
        /// <summary>Blocks are 4 MB, the size that the etag rule is built on.</summary>
        private const int BlockSize = 4 * 1024 * 1024;

        private readonly Settings settings;
        private readonly ResumablePutExtra extra;

        /// <summary>Fraction of the blocks stored so far, raised once per block.</summary>
        public event Action<float> Progress;
        /// <summary>Raised once at the end, with OK and {"hash", "key"}, or not OK with the exception.</summary>
        public event EventHandler<CallRet> PutFinished;

        public ResumablePut(Settings settings, ResumablePutExtra extra)
        {
            this.settings = settings;
            this.extra = extra;
        }

        public CallRet PutFile(string upToken, string localFile, string key)
        {
            CallRet ret;
            try
            {
                string bucketDir = Environment.GetEnvironmentVariable("QINIU_BUCKET_DIR");
                if (string.IsNullOrEmpty(bucketDir))
                {
                    throw new InvalidOperationException("QINIU_BUCKET_DIR names no bucket folder.");
                }
                string target = Path.Combine(bucketDir, key);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                string hash = Store(localFile, target);
                ret = new CallRet { OK = true, Response = JsonConvert.SerializeObject(new { hash = hash, key = key }) };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                ret = new CallRet { OK = false, Exception = e };
            }
            PutFinished?.Invoke(this, ret);
            return ret;
        }

        /// <summary>
        /// Copies the file block by block and returns its etag: URL-safe Base64 of 0x16 + SHA-1 of
        /// a single block, or of 0x96 + SHA-1 of the joined block hashes.
        /// </summary>
        private string Store(string localFile, string target)
        {
            List<byte> blockHashes = new List<byte>();
            using (FileStream input = File.OpenRead(localFile))
            using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write))
            using (SHA1 sha1 = SHA1.Create())
            {
                int blockCount = Math.Max(1, (int)((input.Length + BlockSize - 1) / BlockSize));
                byte[] block = new byte[BlockSize];
                for (int blockIndex = 0; blockIndex < blockCount; blockIndex++)
                {
                    int length = 0;
                    int read;
                    while (length < BlockSize && (read = input.Read(block, length, BlockSize - length)) > 0)
                    {
                        length += read;
                    }
                    WriteBlock(output, block, length, blockIndex);
                    blockHashes.AddRange(sha1.ComputeHash(block, 0, length));
                    extra.OnNotify(this, blockIndex);
                    Progress?.Invoke((float)(blockIndex + 1) / blockCount);
                }
                byte[] etag = blockCount == 1
                    ? Prefix(0x16, blockHashes.ToArray())
                    : Prefix(0x96, sha1.ComputeHash(blockHashes.ToArray()));
                return Convert.ToBase64String(etag).Replace('+', '-').Replace('/', '_');
            }
        }

        private void WriteBlock(FileStream output, byte[] block, int length, int blockIndex)
        {
            long start = output.Position;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    output.Position = start;
                    for (int offset = 0; offset < length; offset += settings.ChunkSize)
                    {
                        output.Write(block, offset, Math.Min(settings.ChunkSize, length - offset));
                    }
                    output.Flush();
                    return;
                }
                catch (IOException e)
                {
                    extra.OnNotifyErr(this, blockIndex, e.Message);
                    if (attempt >= settings.TryTimes)
                    {
                        throw;
                    }
                }
            }
        }

        private static byte[] Prefix(byte marker, byte[] hash)
        {
            byte[] result = new byte[hash.Length + 1];
            result[0] = marker;
            Array.Copy(hash, 0, result, 1, hash.Length);
            return result;
        }
    }
}
