/*
 * A captured shortcut: the link's own path and its target.
 */
namespace BusinessLayer.DiffModel
{
    public class ShortcutEntry
    {
        public string Path { get; set; }
        public string Target { get; set; }
    }
}
