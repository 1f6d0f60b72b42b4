/*
 * Subclass of AudioPlayer with an empty constructor and no members of its own.
 */
namespace Player.Models
{
    public class SilentAudioPlayer : AudioPlayer
    {
        public SilentAudioPlayer()
        {
        }
    }
}
