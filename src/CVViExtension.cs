/*
 * Builds one vSphere Extension record when constructed, with its description, key, version, a
 * single managed-entity type and the current UTC time as heartbeat, and hands that stored record
 * out by reference.
 */
using Vim25Api;

namespace VISDKWrapper
{
    class CVViExtension
    {
        public const string company = "Pelvevel";

        public const string key = "com.pelvevel.vsa";

        public const string label = "Pelvevel";

        public const string summary = "Pelvevel Plugin";

        public const string type = "vm";

        public const string version = "1.0";

        private Extension ext = null;

        public CVViExtension()
        {
            Description description = new Description();
            description.label = label;
            description.summary = summary;

            ExtManagedEntityInfo managedEntityInfo = new ExtManagedEntityInfo();
            managedEntityInfo.type = type;

            ext = new Extension();
            ext.description = description;
            ext.key = key;
            ext.version = version;
            ext.managedEntityInfo = new ExtManagedEntityInfo[] { managedEntityInfo };
            // The heartbeat is taken once, at construction. Nothing here updates it later.
            ext.lastHeartbeatTime = System.DateTime.UtcNow;
        }

        /// <summary>
        /// Returns a reference to the field itself, so assigning through the result replaces the
        /// record this instance holds.
        /// </summary>
        public virtual ref Extension GetExtension()
        {
            return ref ext;
        }
    }
}
