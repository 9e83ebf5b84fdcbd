/*
 * Check-in modes passed over COM to CheckInFile as integers 0 to 2.
 */
namespace Pelteno.SharepointInterop
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum SPCheckinType
    {
        SPMajorCheckin = 0,
        SPMinorCheckin = 1,
        SPOverwiteCheckin = 2
    }
}
