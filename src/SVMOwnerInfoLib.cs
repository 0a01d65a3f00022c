/*
 * Describes one VM owner by name, with group and access flags.
 */
namespace VISDKWrapper
{
    public struct SVMOwnerInfoLib
    {
        public string name;
        public bool group;
        public bool fullAccess;
        public bool readAccess;
    }
}
