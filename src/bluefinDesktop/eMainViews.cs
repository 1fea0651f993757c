/*
 * Names the main views: bluefin, help and news; bluefin is default.
 */
namespace bluefinDesktop
{
    enum eMainViews
    {
        bluefin,
        Help,
        News,
    }
}
