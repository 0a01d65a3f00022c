using System;
using VISDKWrapper;

// The caller's part: connect to the vCenter named on the command line, print its hosts and their VMs
// with the power state, disconnect.
//   mono example/bin/Debug/net48/Example.exe https://127.0.0.1/sdk user pass
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.WriteLine("usage: Example.exe <url> <user> <password>");
            return 2;
        }
        TalneRen wrapper = new TalneRen();
        wrapper.SetVMFocus_tester("example", "VISDKWrapperExample", 1, true);
        if (wrapper.Connect(args[0], args[1], args[2]) == 0)
        {
            Console.WriteLine("Connect failed: {0}", wrapper.GetLastErrorString());
            return 1;
        }
        ulong flags = (ulong)(VimConstants_All.DataFlags.VM_INFO_BASIC_DATA | VimConstants_All.DataFlags.VM_INFO_BASIC_FULL_LIST);
        wrapper.RefreshHostInfoList(flags, 0);
        foreach (SHostInfoLib host in wrapper.GetHostInfoList(flags, 0))
        {
            Console.WriteLine("host {0}", host.strHostName);
            foreach (SVMInfoLib vm in host.vmInfoList)
                Console.WriteLine("  vm {0} {1}", vm.strName, (Vim25Api.VirtualMachinePowerState)vm.poweredState);
        }
        wrapper.Disconnect();
        return 0;
    }
}
