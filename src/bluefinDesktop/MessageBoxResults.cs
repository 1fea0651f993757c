/*
 * Lists message box answers; Unset, as zero, is the default value.
 */
namespace bluefinDesktop
{
    public enum MessageBoxResults
    {
        Unset,
        OK,
        Yes,
        No,
    }
}
