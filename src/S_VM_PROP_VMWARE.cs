using System;

namespace VISDKWrapper
{
    /// <summary>
    /// The summary mask is 0, so no extra bits are added on top of the summary properties.
    /// </summary>
    public struct S_VM_PROP_VMWARE
    {
        //following are properties of VM in gMandatoryOptimizedVMProps array.
        // vm_summary.config,
        // vm_summary.guest,
        // vm_summary.runtime
        public const UInt64 VM_PROP_VM_SUMMARY = 0x0000000000000000;

        // Add all VMware VM properties.
        public const UInt64 VM_PROP_VM_FULL = 0x0000000000003058;

    }
}
