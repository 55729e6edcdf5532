/*
 * Carries one email job's data: recipient, shared link, file name and paths, an integer status,
 * finish time and error message.
 */
using System;

namespace EventQRSender.Common.Domain
{
    public class EmailProcessAction
    {
        public int DatabaseId { get; set; }

        public string ToEmail { get; set; }

        public string SharedLink { get; set; }

        public int Status { get; set; }

        public string FileName { get; set; }

        public string FileLocalPath { get; set; }

        public string WebPath { get; set; }

        /// <summary>
        /// Non-nullable, so it holds DateTime.MinValue until assigned.
        /// </summary>
        public DateTime FinishedTime { get; set; }

        public string ErrorMessage { get; set; }
    }
}
