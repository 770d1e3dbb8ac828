/*
 * Pairs a download failure message with the exception that caused it.
 */
using System;
namespace JalviRix.bean
{
    public class FileDownError
    {
        public string message { get; set; }
        public Exception exception { get; set; }
    }
}
