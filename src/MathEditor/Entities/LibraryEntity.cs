/*
 * Table row for a saved library formula: title, description, LaTeX, category and image bytes, plus
 * ITableEntity keys, ETag and timestamp.
 */
namespace Caldarix.MathEditor.Entities
{
    public class LibraryEntity : Azure.Data.Tables.ITableEntity
    {
        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Latex { get; set; }

        public string Category { get; set; }

        public byte[] Image { get; set; }

        public Azure.ETag ETag { get; set; }

        public DateTimeOffset? Timestamp { get; set; }

        /// <summary>
        /// Internal setters mean only code in this assembly can assign ImagePath and NewImage.
        /// </summary>
        public string ImagePath { get; internal set; }
        public byte[] NewImage { get;internal set; }
    }
}
