/*
 * Sends a progress snapshot to an IProgress only when one was given, so both uploaders accept a
 * null progress.
 */
using JalviRix.bean;
using System;

namespace JalviRix.core.upload.util
{
    class HWFileUploadReportUtil
    {
        public static void ReportProgress(IProgress<HWFileUploadProgress> progress, HWFileUploadProgress fileUploadProgress)
        {
            if (progress != null)
            {
                progress.Report(fileUploadProgress);
            }
        }
    }
}
