/*
 * Table row for a logged exception: a key and exception text, plus the partition key, row key,
 * ETag and timestamp ITableEntity requires.
 */
namespace Caldarix.MathEditor.Entities
{
    public class ExceptionsEntity : Azure.Data.Tables.ITableEntity
    {
        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public string Key { get; set; }

        public string Exception { get; set; }

        public Azure.ETag ETag { get; set; }

        public DateTimeOffset? Timestamp { get; set; }


    }
}
