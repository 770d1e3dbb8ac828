/*
 * Carries one download's state: the file info, bytes received so far, the speed and remaining-time
 * text, the local save path, and any error.
 */
using System;
namespace JalviRix.bean
{
    public class FileDownResult
    {
        public FileBasicInfo fileBasicInfo { get; set; }
        public Int64 fileSize4HasDownloaded { get; set; }
        public string speed { get; set; }
        public string remainTime { get; set; }

        public string FileLocalPath2Saved { get; set; }

        public FileDownError fileDownError { get; set; }

        public FileDownResult()
        {
            // Display defaults used until a real speed and estimate are set.
            this.speed = "0K/s";
            this.remainTime = "--";
        }
    }
}
