/*
 * Stored hot folder row, mapped by the Table attribute to table HotFolder.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace EventQRSender.Common.Entities
{
    [Table("HotFolder")]
    public class HotFolder
    {
        public int Id { get; set; }

        public string FolderPath { get; set; }
    }
}
