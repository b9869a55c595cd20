/*
 * Plain data holder with a single Title string property.
 */
namespace Caldarix.MathEditor.Entities
{
    public class TodoItem
    {
        public string Title { get; set; }
    }
}
