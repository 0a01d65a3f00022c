// Stand-in for VMware's storage-policy (SPBM) client, called members only: contract PbmPortType and PbmPortTypeClient.
// Every operation is posted with SOAP action "urn:pbm/2.0"; a server fault surfaces as a FaultException
// (FaultException<XmlElement> carrying the fault's detail element, e.g. <NotFoundFault xmlns="urn:vim25">;
// without a fault contract Mono's WCF reads any fault detail as ExceptionDetail and throws a SerializationException).
// XmlSerializerFormat is repeated on each operation because Mono's WCF reads it there only.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace PBMService
{
    [ServiceContract(Namespace = "urn:pbm", ConfigurationName = "PBMService.PbmPortType")]
    [XmlSerializerFormat]
    public interface PbmPortType
    {
        [OperationContract(Action = "urn:pbm/2.0", ReplyAction = "*"), XmlSerializerFormat, FaultContract(typeof(XmlElement))]
        PbmRetrieveServiceContentResponse PbmRetrieveServiceContent(PbmRetrieveServiceContentRequest request);

        [OperationContract(Action = "urn:pbm/2.0", ReplyAction = "*"), XmlSerializerFormat, FaultContract(typeof(XmlElement))]
        PbmQueryProfileResponse PbmQueryProfile(PbmQueryProfileRequest request);

        [OperationContract(Action = "urn:pbm/2.0", ReplyAction = "*"), XmlSerializerFormat, FaultContract(typeof(XmlElement))]
        PbmRetrieveContentResponse PbmRetrieveContent(PbmRetrieveContentRequest request);

        [OperationContract(Action = "urn:pbm/2.0", ReplyAction = "*"), XmlSerializerFormat, FaultContract(typeof(XmlElement))]
        PbmCreateResponse PbmCreate(PbmCreateRequest request);

        [OperationContract(Action = "urn:pbm/2.0", ReplyAction = "*"), XmlSerializerFormat, FaultContract(typeof(XmlElement))]
        PbmDeleteResponse PbmDelete(PbmDeleteRequest request);

        [OperationContract(Action = "urn:pbm/2.0", ReplyAction = "*"), XmlSerializerFormat, FaultContract(typeof(XmlElement))]
        PbmQueryAssociatedProfileResponse PbmQueryAssociatedProfile(PbmQueryAssociatedProfileRequest request);

        [OperationContract(Action = "urn:pbm/2.0", ReplyAction = "*"), XmlSerializerFormat, FaultContract(typeof(XmlElement))]
        PbmQueryAssociatedEntityResponse PbmQueryAssociatedEntity(PbmQueryAssociatedEntityRequest request);

        [OperationContract(Action = "urn:pbm/2.0", ReplyAction = "*"), XmlSerializerFormat, FaultContract(typeof(XmlElement))]
        PbmFetchCapabilityMetadataResponse PbmFetchCapabilityMetadata(PbmFetchCapabilityMetadataRequest request);

        [OperationContract(Action = "urn:pbm/2.0", ReplyAction = "*"), XmlSerializerFormat, FaultContract(typeof(XmlElement))]
        PbmCheckCompatibilityResponse PbmCheckCompatibility(PbmCheckCompatibilityRequest request);
    }

    public class PbmPortTypeClient : ClientBase<PbmPortType>
    {
        public PbmPortTypeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
            // Generated WCF clients' constructors only pass the binding and address to ClientBase;
            // this stub also adds a behavior so the endpoint's address headers are copied into
            // each request.
            Endpoint.Behaviors.Add(new AddressHeadersBehavior(Endpoint));
        }

        /// <summary>
        /// Sends the endpoint address headers (the caller's vcSessionCookie) as SOAP headers of every
        /// request, as WCF on .NET does; Mono's client leaves them out on a binding without WS-Addressing.
        /// The endpoint's current address is read per message, so an address set after construction counts.
        /// </summary>
        class AddressHeadersBehavior : IEndpointBehavior, IClientMessageInspector
        {
            readonly ServiceEndpoint m_endpoint;

            public AddressHeadersBehavior(ServiceEndpoint endpoint) { m_endpoint = endpoint; }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
                clientRuntime.MessageInspectors.Add(this);
            }

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                EndpointAddress address = m_endpoint.Address;
                if (address == null)
                    return null;
                foreach (AddressHeader header in address.Headers)
                {
                    if (request.Headers.FindHeader(header.Name, header.Namespace) < 0)
                        request.Headers.Add(new AddressHeaderCopy(header));
                }
                return null;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState) { }
            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
            public void Validate(ServiceEndpoint endpoint) { }
        }

        /// <summary>An address header written as a message header (Mono lacks AddressHeader.ToMessageHeader).</summary>
        class AddressHeaderCopy : MessageHeader
        {
            const string SerializationNamespace = "http://schemas.microsoft.com/2003/10/Serialization/";
            readonly AddressHeader m_header;

            public AddressHeaderCopy(AddressHeader header) { m_header = header; }

            public override string Name { get { return m_header.Name; } }
            public override string Namespace { get { return m_header.Namespace; } }

            protected override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
            {
                using (XmlDictionaryReader reader = m_header.GetAddressHeaderReader())
                {
                    reader.MoveToContent();
                    if (reader.IsEmptyElement)
                        return;
                    reader.ReadStartElement();
                    reader.MoveToContent();
                    // Mono's CreateAddressHeader(name, ns, value) wraps a plain value in its serializer's
                    // own root (<string xmlns=".../Serialization/">); the wire carries the bare value.
                    if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == SerializationNamespace)
                    {
                        if (reader.IsEmptyElement)
                            return;
                        reader.ReadStartElement();
                    }
                    while (reader.NodeType != XmlNodeType.EndElement && !reader.EOF)
                        writer.WriteNode(reader, true);
                }
            }
        }

        public PbmServiceInstanceContent PbmRetrieveServiceContent(ManagedObjectReference _this)
        {
            return Channel.PbmRetrieveServiceContent(new PbmRetrieveServiceContentRequest { _this = _this }).returnval;
        }

        public PbmProfileId[] PbmQueryProfile(ManagedObjectReference _this, PbmProfileResourceType resourceType, string profileCategory)
        {
            return Channel.PbmQueryProfile(new PbmQueryProfileRequest { _this = _this, resourceType = resourceType, profileCategory = profileCategory }).returnval;
        }

        public PbmProfile[] PbmRetrieveContent(ManagedObjectReference _this, PbmProfileId[] profileIds)
        {
            return Channel.PbmRetrieveContent(new PbmRetrieveContentRequest { _this = _this, profileIds = profileIds }).returnval;
        }

        public PbmProfileId PbmCreate(ManagedObjectReference _this, PbmCapabilityProfileCreateSpec createSpec)
        {
            return Channel.PbmCreate(new PbmCreateRequest { _this = _this, createSpec = createSpec }).returnval;
        }

        public PbmProfileOperationOutcome[] PbmDelete(ManagedObjectReference _this, PbmProfileId[] profileId)
        {
            return Channel.PbmDelete(new PbmDeleteRequest { _this = _this, profileId = profileId }).returnval;
        }

        public PbmProfileId[] PbmQueryAssociatedProfile(ManagedObjectReference _this, PbmServerObjectRef entity)
        {
            return Channel.PbmQueryAssociatedProfile(new PbmQueryAssociatedProfileRequest { _this = _this, entity = entity }).returnval;
        }

        public PbmServerObjectRef[] PbmQueryAssociatedEntity(ManagedObjectReference _this, PbmProfileId profile, string entityType)
        {
            return Channel.PbmQueryAssociatedEntity(new PbmQueryAssociatedEntityRequest { _this = _this, profile = profile, entityType = entityType }).returnval;
        }

        public PbmCapabilityMetadataPerCategory[] PbmFetchCapabilityMetadata(ManagedObjectReference _this, PbmProfileResourceType resourceType, string vendorUuid)
        {
            return Channel.PbmFetchCapabilityMetadata(new PbmFetchCapabilityMetadataRequest { _this = _this, resourceType = resourceType, vendorUuid = vendorUuid }).returnval;
        }

        public PbmPlacementCompatibilityResult[] PbmCheckCompatibility(ManagedObjectReference _this, PbmPlacementHub[] hubsToSearch, PbmProfileId profile)
        {
            return Channel.PbmCheckCompatibility(new PbmCheckCompatibilityRequest { _this = _this, hubsToSearch = hubsToSearch, profile = profile }).returnval;
        }
    }
}
