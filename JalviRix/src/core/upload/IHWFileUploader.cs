/*
 * Uploads one local file under a key with an upload token, reporting progress and accepting
 * cancellation.
 */
using System;
using JalviRix.bean;
using System.Threading;

namespace JalviRix.core.upload
{
    interface IHWFileUploader
    {
        void Upload(string upToken, string key, string fileFullPath, IProgress<HWFileUploadProgress> progress, CancellationToken cancel);
    }
}
