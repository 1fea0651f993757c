/*
 * Enumerates three response outcomes: good, failed, or timed out.
 */
namespace bluefinControl
{
    enum EResponses
    {
        Good,
        Fail,
        TimeOut,
    }
}
