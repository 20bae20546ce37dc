/*
 * Lists five assistant states numbered zero to four, so an unset Mood defaults to Asleep.
 */
namespace SirenDesktop
{
    public enum Mood
    {
        Asleep = 0,
        Awake = 1,
        Ringing = 2,
        Worried = 3,
        Lost = 4,
    }
}
