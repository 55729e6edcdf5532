/*
 * Local file path, name and creation date, with separate photo and video flags.
 */
using System;

namespace EventQRSender.Common.Domain
{
    public class LocalFile
    {
        public string Path { get; set; }

        public string Name { get; set; }

        public bool IsPhoto { get; set; }

        public bool IsVideo { get; set; }

        public DateTime CreationDate { get; set; }
    }
}
