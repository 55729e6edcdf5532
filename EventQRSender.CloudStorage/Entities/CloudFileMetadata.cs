/*
 * Plain description of one stored file. MegaApi puts the node id in both Id and WebPath.
 */
using System;

namespace EventQRSender.CloudStorage.Entities
{
    public class CloudFileMetadata
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string WebPath { get; set; }
        public DateTime Created { get; set; }
        public bool IsPhoto { get; set; }
        public bool IsVideo { get; set; }
    }
}
