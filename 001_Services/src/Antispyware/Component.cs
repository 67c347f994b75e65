/*
 * A piece of a threat that is undone or restored: its name and the file it was.
 */
namespace Services.Antispyware
{
    public class Component
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
