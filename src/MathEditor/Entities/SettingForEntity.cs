/*
 * Table row recording, as the boolean IsConfirmed, whether a setting was confirmed, under its
 * partition and row keys.
 */
namespace Caldarix.MathEditor.Entities
{
    public class SettingForEntity : Azure.Data.Tables.ITableEntity
    {
        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public bool IsConfirmed { get; set; }

        public Azure.ETag ETag { get; set; }

        public DateTimeOffset? Timestamp { get; set; }
    }
}
