/*
 * Carries a domain hot folder and whether it was added or removed.
 */
using System;
using EventQRSender.Common.Domain;
using EventQRSender.Common.Enums;

namespace EventQRSender.Common.EventArgs
{
    public class HotFolderEventArgs
    {
        public HotFolder Folder { get; set; }

        public HotFolderUpdateKind UpdateKind { get; set; }
    }
}
