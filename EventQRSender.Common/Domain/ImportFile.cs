/*
 * One file to import: local path, name, creation time, web path and string id.
 */
using System;

namespace EventQRSender.Common.Domain
{
    public class ImportFile
    {
        public string LocalPath { get; set; }
        public string Name { get; set; }

        public DateTime Created { get; set; }

        /// <summary>
        /// Defaults to false until marked.
        /// </summary>
        public bool IsImported { get; set; }

        public string WebPath { get; set; }

        public string Id { get; set; }
    }
}
