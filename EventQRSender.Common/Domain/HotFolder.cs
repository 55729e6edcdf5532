/*
 * Domain-side hot folder: id, path, and an availability flag that starts true.
 */
using EventQRSender.Common.Entities;

namespace EventQRSender.Common.Domain
{
    public class HotFolder
    {
        public int Id { get; set; }

        public string FolderPath { get; set; }

        public bool IsAvailable { get; set; } = true;
    }
}
