/*
 * Defines the kinds of notice the LanveTix code can raise.
 */
namespace LanveTix
{
    public enum NoticeKind
    {
        Info,
        Warning,
        Success,
        Error
    }
}
