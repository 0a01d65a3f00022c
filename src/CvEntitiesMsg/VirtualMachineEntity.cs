namespace CvEntitiesMsg
{
    /// <summary>
    /// Identifies a VM: its name, its GUID (instance or BIOS UUID) and its client GUID (BIOS UUID).
    /// </summary>
    public class VirtualMachineEntity
    {
        public string vmName;
        public string vmGUID;
        public string clientGUID;
    }
}
