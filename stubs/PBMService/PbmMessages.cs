// Stand-in for VMware's storage-policy (SPBM) client, called members only: the wrapped SOAP messages.
// Element names are the wire names (urn:pbm); lists repeat their element.
using System.ServiceModel;
using System.Xml.Serialization;

namespace PBMService
{
    [MessageContract(WrapperName = "PbmRetrieveServiceContent", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmRetrieveServiceContentRequest
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("_this")]
        public ManagedObjectReference _this;
    }

    [MessageContract(WrapperName = "PbmRetrieveServiceContentResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmRetrieveServiceContentResponse
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("returnval")]
        public PbmServiceInstanceContent returnval;
    }

    [MessageContract(WrapperName = "PbmQueryProfile", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmQueryProfileRequest
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("_this")]
        public ManagedObjectReference _this;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 1)]
        [XmlElement("resourceType")]
        public PbmProfileResourceType resourceType;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 2)]
        [XmlElement("profileCategory")]
        public string profileCategory;
    }

    [MessageContract(WrapperName = "PbmQueryProfileResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmQueryProfileResponse
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("returnval")]
        public PbmProfileId[] returnval;
    }

    [MessageContract(WrapperName = "PbmRetrieveContent", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmRetrieveContentRequest
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("_this")]
        public ManagedObjectReference _this;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 1)]
        [XmlElement("profileIds")]
        public PbmProfileId[] profileIds;
    }

    [MessageContract(WrapperName = "PbmRetrieveContentResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmRetrieveContentResponse
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("returnval")]
        public PbmProfile[] returnval;
    }

    [MessageContract(WrapperName = "PbmCreate", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmCreateRequest
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("_this")]
        public ManagedObjectReference _this;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 1)]
        [XmlElement("createSpec")]
        public PbmCapabilityProfileCreateSpec createSpec;
    }

    [MessageContract(WrapperName = "PbmCreateResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmCreateResponse
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("returnval")]
        public PbmProfileId returnval;
    }

    [MessageContract(WrapperName = "PbmDelete", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmDeleteRequest
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("_this")]
        public ManagedObjectReference _this;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 1)]
        [XmlElement("profileId")]
        public PbmProfileId[] profileId;
    }

    [MessageContract(WrapperName = "PbmDeleteResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmDeleteResponse
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("returnval")]
        public PbmProfileOperationOutcome[] returnval;
    }

    [MessageContract(WrapperName = "PbmQueryAssociatedProfile", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmQueryAssociatedProfileRequest
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("_this")]
        public ManagedObjectReference _this;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 1)]
        [XmlElement("entity")]
        public PbmServerObjectRef entity;
    }

    [MessageContract(WrapperName = "PbmQueryAssociatedProfileResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmQueryAssociatedProfileResponse
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("returnval")]
        public PbmProfileId[] returnval;
    }

    [MessageContract(WrapperName = "PbmQueryAssociatedEntity", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmQueryAssociatedEntityRequest
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("_this")]
        public ManagedObjectReference _this;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 1)]
        [XmlElement("profile")]
        public PbmProfileId profile;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 2)]
        [XmlElement("entityType")]
        public string entityType;
    }

    [MessageContract(WrapperName = "PbmQueryAssociatedEntityResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmQueryAssociatedEntityResponse
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("returnval")]
        public PbmServerObjectRef[] returnval;
    }

    [MessageContract(WrapperName = "PbmFetchCapabilityMetadata", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmFetchCapabilityMetadataRequest
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("_this")]
        public ManagedObjectReference _this;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 1)]
        [XmlElement("resourceType")]
        public PbmProfileResourceType resourceType;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 2)]
        [XmlElement("vendorUuid")]
        public string vendorUuid;
    }

    [MessageContract(WrapperName = "PbmFetchCapabilityMetadataResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmFetchCapabilityMetadataResponse
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("returnval")]
        public PbmCapabilityMetadataPerCategory[] returnval;
    }

    [MessageContract(WrapperName = "PbmCheckCompatibility", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmCheckCompatibilityRequest
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("_this")]
        public ManagedObjectReference _this;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 1)]
        [XmlElement("hubsToSearch")]
        public PbmPlacementHub[] hubsToSearch;

        [MessageBodyMember(Namespace = "urn:pbm", Order = 2)]
        [XmlElement("profile")]
        public PbmProfileId profile;
    }

    [MessageContract(WrapperName = "PbmCheckCompatibilityResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public class PbmCheckCompatibilityResponse
    {
        [MessageBodyMember(Namespace = "urn:pbm", Order = 0)]
        [XmlElement("returnval")]
        public PbmPlacementCompatibilityResult[] returnval;
    }
}
