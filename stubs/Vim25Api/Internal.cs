// Stand-in for VMware's vSphere SDK client (outside code that no registry serves): the internal API that the
// library calls (internal service content, the host disk manager's leases and block maps), urn:vim25; and
// AuthorizationManager.DisableMethods, with which the tests play an extension that disables a VM's methods.
using System;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Vim25Api
{
    public class InternalServiceInstanceContent
    {
        public ManagedObjectReference diskManager;
    }

    public class HostDiskManagerLeaseInfo
    {
        public ManagedObjectReference lease;
        public HostDiskBlockInfo blockInfo;
        [XmlElement("ddbOption")]
        public OptionValue[] ddbOption;
    }

    public class HostDiskBlockInfo
    {
        public long size;
        public long mapStart;
        public long mapLength;
        [XmlElement("map")]
        public HostDiskBlockInfoMapping[] map;
    }

    public class HostDiskBlockInfoMapping
    {
        public string element;
        [XmlElement("extent")]
        public HostDiskBlockInfoExtent[] extent;
    }

    public class HostDiskBlockInfoExtent
    {
        public long logicalStart;
        public long physicalStart;
        public long length;
    }

    public class DisabledMethodRequest
    {
        public string method;
    }

    [XmlInclude(typeof(InternalServiceInstanceContent))]
    [XmlInclude(typeof(HostDiskManagerLeaseInfo))]
    public partial class VimService
    {
        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public InternalServiceInstanceContent RetrieveInternalContent(ManagedObjectReference _this)
        {
            return (InternalServiceInstanceContent)Invoke("RetrieveInternalContent", new object[] { _this })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public HostDiskManagerLeaseInfo AcquireLease(ManagedObjectReference _this, ManagedObjectReference snapshot, string diskPath)
        {
            return (HostDiskManagerLeaseInfo)Invoke("AcquireLease", new object[] { _this, snapshot, diskPath })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public HostDiskManagerLeaseInfo AcquireLeaseExt(ManagedObjectReference _this, ManagedObjectReference snapshot, string diskPath, bool mapAll)
        {
            return (HostDiskManagerLeaseInfo)Invoke("AcquireLeaseExt", new object[] { _this, snapshot, diskPath, mapAll })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public HostDiskBlockInfo LeaseMapDiskRegion(ManagedObjectReference _this, long mapStart, long mapLength)
        {
            return (HostDiskBlockInfo)Invoke("LeaseMapDiskRegion", new object[] { _this, mapStart, mapLength })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RenewAllLeases(ManagedObjectReference _this)
        {
            Invoke("RenewAllLeases", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SetAlarmStatus(ManagedObjectReference _this, ManagedObjectReference alarm, ManagedObjectReference entity, ManagedEntityStatus status)
        {
            Invoke("SetAlarmStatus", new object[] { _this, alarm, entity, status });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DisableMethods(ManagedObjectReference _this, [XmlElement("entity")] ManagedObjectReference[] entity, [XmlElement("method")] DisabledMethodRequest[] method, string reason, string sourceId)
        {
            Invoke("DisableMethods", new object[] { _this, entity, method, reason, sourceId });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ReleaseLease(ManagedObjectReference _this)
        {
            Invoke("ReleaseLease", new object[] { _this });
        }
    }
}
