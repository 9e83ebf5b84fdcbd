/*
 * Check-out states reported by GetSourceControlState, which COM callers see as the fixed integers
 * 0 to 2.
 */
namespace Pelteno.SharepointInterop
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum SPCheckoutStatus
    {
        SPCheckedOutOnline = 0,
        SPCheckedOutOffline = 1,
        SPNotCheckedOutNone = 2
    }
}
