using System;

namespace VISDKWrapper
{
    /// <summary>
    /// Values run in order from 1: CPU 1, memory 2, disk 3, network 4, disk write 5, disk read 6.
    /// Adding a member in the middle moves the values after it.
    /// </summary>
    public enum wEAlarmCondition
    {
        ALARM_CONDN_CPU = 1,  /**< CPU condition. */
        ALARM_CONDN_MEM,      /**< Memory condition. */
        ALARM_CONDN_DISK,     /**< Disk condition. */
        ALARM_CONDN_NET,      /**< Network condition. */
        ALARM_CONDN_DISK_WRITE, /**< Disk write condition. */
        ALARM_CONDN_DISK_READ   /**< Disk read condition. */
    }
}
