/*
 * AcademicItem holds one academic lookup entry: a named item with two numbers, a class name, an
 * academic year and a sort position, and no behavior.
 */
namespace TORLANIX.Models
{
    public class AcademicItem
    {
        public int Sl { get; set; }
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        public string AcademicYear { get; set; } = string.Empty;
        public int SortOrder { get; set; }
    }
}
