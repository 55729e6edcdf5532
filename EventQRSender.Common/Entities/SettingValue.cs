/*
 * Key-value setting row in table Setting; Key is the primary key, so keys are unique.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EventQRSender.Common.Entities
{
    [Table("Setting")]
    public class SettingValue
    {
        [Key]
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
