/*
 * Table row holding a single integer Count under its partition and row keys, plus ETag and
 * timestamp.
 */
namespace Caldarix.MathEditor.Entities
{
    public class NotProEntity : Azure.Data.Tables.ITableEntity
    {
        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public int Count { get; set; }

        public Azure.ETag ETag { get; set; }

        public DateTimeOffset? Timestamp { get; set; }
    }
}
