/*
 * Its only member is 1, so a default value of 0 names no action.
 */
namespace VISDKWrapper
{
    public enum wEAlarmActions
    {
        SHUTDOWN_GUEST = 1
    }
}
