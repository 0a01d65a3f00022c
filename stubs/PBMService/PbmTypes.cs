// Stand-in for VMware's storage-policy (SPBM) client, called members only: the data types.
// Wire names and field order follow the SPBM API (namespace urn:pbm).
using System.Xml.Serialization;

namespace PBMService
{
    /// <summary>PBM's own managed object reference: type attribute, value as element text.</summary>
    [XmlType(Namespace = "urn:pbm")]
    public class ManagedObjectReference
    {
        [XmlAttribute("type")]
        public string type;

        [XmlText]
        public string Value;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmServiceInstanceContent
    {
        [XmlElement("profileManager")]
        public ManagedObjectReference profileManager;

        [XmlElement("placementSolver")]
        public ManagedObjectReference placementSolver;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmProfileResourceType
    {
        [XmlElement("resourceType")]
        public string resourceType;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmProfileId
    {
        [XmlElement("uniqueId")]
        public string uniqueId;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmServerObjectRef
    {
        [XmlElement("objectType")]
        public string objectType;

        [XmlElement("key")]
        public string key;

        [XmlElement("serverUuid")]
        public string serverUuid;
    }

    [XmlType(Namespace = "urn:pbm")]
    [XmlInclude(typeof(PbmCapabilityProfile))]
    public class PbmProfile
    {
        /// <summary>
        /// Carries only name here, while the PBM SDK profile also carries profileId and other
        /// members, so a profile deserialized through this stub does not give its id.
        /// </summary>
        [XmlElement("name")]
        public string name;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmCapabilityProfile : PbmProfile
    {
        [XmlElement("constraints")]
        public PbmCapabilityConstraints constraints;
    }

    [XmlType(Namespace = "urn:pbm")]
    [XmlInclude(typeof(PbmCapabilitySubProfileConstraints))]
    public class PbmCapabilityConstraints
    {
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmCapabilitySubProfileConstraints : PbmCapabilityConstraints
    {
        [XmlElement("subProfiles")]
        public PbmCapabilitySubProfile[] subProfiles;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmCapabilitySubProfile
    {
        [XmlElement("name")]
        public string name;

        [XmlElement("capability")]
        public PbmCapabilityInstance[] capability;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmCapabilityProfileCreateSpec
    {
        [XmlElement("name")]
        public string name;

        [XmlElement("resourceType")]
        public PbmProfileResourceType resourceType;

        [XmlElement("constraints")]
        public PbmCapabilityConstraints constraints;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmCapabilityMetadataUniqueId
    {
        [XmlElement("namespace")]
        public string @namespace;

        [XmlElement("id")]
        public string id;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmCapabilityInstance
    {
        [XmlElement("id")]
        public PbmCapabilityMetadataUniqueId id;

        [XmlElement("constraint")]
        public PbmCapabilityConstraintInstance[] constraint;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmCapabilityConstraintInstance
    {
        [XmlElement("propertyInstance")]
        public PbmCapabilityPropertyInstance[] propertyInstance;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmCapabilityPropertyInstance
    {
        [XmlElement("id")]
        public string id;

        /// <summary>Any type on the wire (xsi:type says which).</summary>
        [XmlElement("value")]
        public object value;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmCapabilityMetadataPerCategory
    {
        [XmlElement("capabilityMetadata")]
        public PbmCapabilityMetadata[] capabilityMetadata;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmCapabilityMetadata
    {
        [XmlElement("id")]
        public PbmCapabilityMetadataUniqueId id;

        [XmlElement("propertyMetadata")]
        public PbmCapabilityPropertyMetadata[] propertyMetadata;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmCapabilityPropertyMetadata
    {
        [XmlElement("id")]
        public string id;

        /// <summary>Any type on the wire (xsi:type says which).</summary>
        [XmlElement("defaultValue")]
        public object defaultValue;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmPlacementHub
    {
        [XmlElement("hubType")]
        public string hubType;

        [XmlElement("hubId")]
        public string hubId;
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmPlacementCompatibilityResult
    {
        [XmlElement("hub")]
        public PbmPlacementHub hub;

        /// <summary>
        /// Each entry deserializes with no detail, since LocalizedMethodFault has no members here,
        /// unlike the SDK type, which carries the fault and its localized message.
        /// </summary>
        [XmlElement("error")]
        public LocalizedMethodFault[] error;
    }

    /// <summary>A fault reported within a result; only its presence is read.</summary>
    [XmlType(Namespace = "urn:pbm")]
    public class LocalizedMethodFault
    {
    }

    [XmlType(Namespace = "urn:pbm")]
    public class PbmProfileOperationOutcome
    {
        [XmlElement("profileId")]
        public PbmProfileId profileId;
    }
}
