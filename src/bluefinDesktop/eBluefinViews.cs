/*
 * Names two views: entering details and the connection view.
 */
namespace bluefinDesktop
{
    public enum eBluefinViews
    {
        EnterDetails,
        Connection,
    }
}
