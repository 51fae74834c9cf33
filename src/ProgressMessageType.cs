/*
 * Kinds of progress message; Info is the only one defined.
 */
namespace AppV5Builder
{
    public enum ProgressMessageType
    {
        Info
    }
}
