/*
 * Talks to the vCenter storage policy SOAP endpoint through a WCF client. Connect builds the
 * client for a session cookie and fetches the service content. That content holds the
 * profileManager and placementSolver references that every later call passes, so no other method
 * works until Connect has succeeded. Profile creation looks up capability metadata and wraps one
 * capability, with default property values, in a single rule set. Deletion first looks the profile
 * up by name and refuses while virtual disks still use it. Most public methods catch exceptions,
 * log them and return "" or false, but the capability checks and the datastore compatibility call
 * let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Channels;
using CVVSWrapperLibManaged;
using PBMService;

namespace VISDKWrapper
{
    internal class PbmWrapper_Soap
    {
        EvDebugWrapper m_logger;
        /// <summary>
        /// Null until Connect succeeds, and reset to null when a Connect attempt throws.
        /// </summary>
        PbmPortTypeClient m_service;
        ManagedObjectReference m_serviceReference;
        PbmServiceInstanceContent m_serviceContent;

        public PbmWrapper_Soap(EvDebugWrapper logger)
        {
            m_logger = logger;
        }

        public bool Connect(string vcUrl, string vcSessionCookie)
        {
            try
            {
                // The cookie stored in the client's address header decides reuse: the same cookie
                // keeps the current client, and a different one rebuilds it. A null cookie throws
                // here and is caught, so Connect returns false.
                if (vcSessionCookie.Equals(GetVCSessionCookie()))
                    return true;

                BasicHttpBinding binding = new System.ServiceModel.BasicHttpBinding();
                // Transport mode makes WCF secure the channel with HTTPS, so the endpoint URL must
                // use the https scheme.
                binding.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;

                // The binding also controls the URL
                UriBuilder serviceUrl = new UriBuilder(vcUrl);
                // Only the path is replaced, and the scheme, host and port come from vcUrl, so a
                // URL whose path is /sdk ends in /pbm instead.
                serviceUrl.Path = @"/pbm";

                // The endpoint to which we'll Connect
                EndpointAddress endpoint = new EndpointAddress(serviceUrl.Uri);

                // Create a service instance
                m_service = new PbmPortTypeClient(binding, endpoint);

                // Add the session cookie to every header
                EndpointAddressBuilder newEndpointAddress = new EndpointAddressBuilder(m_service.Endpoint.Address);
                // The header uses an empty namespace, and GetVCSessionCookie reads it back by the
                // same name and namespace to decide reuse.
                newEndpointAddress.Headers.Add(AddressHeader.CreateAddressHeader("vcSessionCookie", string.Empty, vcSessionCookie));
                // The builder produces a new address that replaces the endpoint's old one, which
                // is how the header reaches every request.
                m_service.Endpoint.Address = newEndpointAddress.ToEndpointAddress();

                m_serviceReference = new ManagedObjectReference();
                m_serviceReference.type = "PbmServiceInstance";
                m_serviceReference.Value = "ServiceInstance";
                // This is the first request over the new client, so network or server errors
                // surface here and land in the catch below.
                m_serviceContent = m_service.PbmRetrieveServiceContent(m_serviceReference);

                return true;
            }
            catch (Exception ex)
            {
                m_logger.error("Exception - {0}", ex.ToString());
                // Dropped so that a retry with the same cookie builds the client again.
                m_service = null;
                return false;
            }
        }

        private string GetVCSessionCookie()
        {
            try
            {
                if (m_service == null)
                    return String.Empty;

                // FindHeader returns null when the header is absent, and calling GetValue on that
                // null throws; the catch then returns String.Empty.
                return m_service.Endpoint.Address.Headers.FindHeader("vcSessionCookie", string.Empty).GetValue<string>();
            }
            catch (Exception ex)
            {
                m_logger.error("Exception - {0}", ex.ToString());
                return String.Empty;
            }
        }

        private PbmProfileResourceType StorageResource()
        {
            PbmProfileResourceType resource = new PbmProfileResourceType();
            // STORAGE is the resource type used for every query, create and metadata fetch in this
            // class.
            resource.resourceType = "STORAGE";
            return resource;
        }

        private PbmCapabilityInstance GetCapabilityMetadata(string capabilityId)
        {
            // Exceptions are not caught here: CreateProfile catches them, while
            // DoesStoragePolicyCapabilityExists passes them on.
            PbmCapabilityMetadataPerCategory[] pbmCaps = m_service.PbmFetchCapabilityMetadata(m_serviceContent.profileManager,
                                                                                            StorageResource(), null);
            if (pbmCaps == null)
                return null;

            foreach (var metadataItem in pbmCaps)
            {
                foreach (var capItem in metadataItem.capabilityMetadata)
                {
                    // The first capability whose id matches wins. Its namespace is copied from the
                    // metadata, since the caller supplies only the id.
                    if ( capItem.id.id == capabilityId)
                    {
                        PbmCapabilityInstance instance = new PbmCapabilityInstance();
                        instance.id = new PbmCapabilityMetadataUniqueId();
                        instance.id.id = capabilityId;
                        instance.id.@namespace = capItem.id.@namespace;

                        List<PbmCapabilityPropertyInstance> propertiesList = new List<PbmCapabilityPropertyInstance>();
                        foreach (var propItem in capItem.propertyMetadata)
                        {
                            PbmCapabilityPropertyInstance prop = new PbmCapabilityPropertyInstance();
                            prop.id = propItem.id;
                            // Each property takes its default value, so the resulting rule asks
                            // for the capability at its defaults.
                            prop.value = propItem.defaultValue;
                            propertiesList.Add(prop);
                        }

                        // All properties go into one constraint of the instance.
                        instance.constraint = new PbmCapabilityConstraintInstance[1];
                        instance.constraint[0] = new PbmCapabilityConstraintInstance();

                        instance.constraint[0].propertyInstance = propertiesList.ToArray();
                        return instance;
                    }
                }
            }
            return null;
        }

        public bool DoesStoragePolicyCapabilityExists(string capabilityId)
        {
            return GetCapabilityMetadata(capabilityId) != null;
        }

        public string CreateProfile(string profileName, string capabilityId)
        {
            try
            {
                // Creation is keyed by name: an existing profile with that name returns its id
                // without any check that it holds the capability.
                string strExistingProfileId = FindProfileByName(profileName);
                if (!string.IsNullOrEmpty(strExistingProfileId))
                {
                    m_logger.debug("Profile [{0}] already exists", profileName);
                    return strExistingProfileId;
                }

                PbmCapabilityInstance rule = GetCapabilityMetadata(capabilityId);
                if (rule == null)
                {
                    m_logger.error("Failed to get capability [{0}]", capabilityId);
                    return "";
                }

                PbmCapabilitySubProfile subprofile = new PbmCapabilitySubProfile();
                subprofile.capability = new PbmCapabilityInstance[1] { rule };
                // The whole profile has one rule set, and that rule set holds the one capability.
                subprofile.name = "Rule-set 1";

                PbmCapabilitySubProfileConstraints subConstraints = new PbmCapabilitySubProfileConstraints();
                subConstraints.subProfiles = new PbmCapabilitySubProfile[1] { subprofile };

                PbmCapabilityProfileCreateSpec createSpec = new PbmCapabilityProfileCreateSpec();
                createSpec.name = profileName;
                createSpec.constraints = subConstraints;
                createSpec.resourceType = StorageResource();

                PbmProfileId profileId = m_service.PbmCreate(m_serviceContent.profileManager, createSpec);
                if (profileId == null)
                {
                    m_logger.error("Error creating profile {0}", profileName);
                    return "";
                }

                return profileId.uniqueId;
            }
            catch (Exception ex)
            {
                m_logger.error("Exception - {0}", ex.ToString());
                return "";
            }
        }

        public string FindProfileForVirtualMachine(string vcUuid, string vmMorefValue)
        {
            try
            {
                PbmServerObjectRef serverObjectRef = new PbmServerObjectRef();
                // A VM is keyed by its moref value alone, for example vm-42; the disk lookup below
                // appends the disk key.
                serverObjectRef.key = string.Format("{0}", vmMorefValue);
                serverObjectRef.serverUuid = vcUuid;
                serverObjectRef.objectType = "virtualMachine";

                PbmProfileId[] associatedProfiles = m_service.PbmQueryAssociatedProfile(m_serviceContent.profileManager,
                                                                                        serverObjectRef);
                if (associatedProfiles != null)
                {
                    // Only the first associated profile is returned; a null or empty array falls
                    // through to "".
                    foreach (PbmProfileId pbmProfileId in associatedProfiles)
                    {
                        return pbmProfileId.uniqueId;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.error("exception - {0}", ex.ToString());
            }

            return "";
        }

        public string FindProfileForVirtualDisk(string vcUuid, string vmMorefValue, int diskKey)
        {
            try
            {
                PbmServerObjectRef serverObjectRef = new PbmServerObjectRef();
                // Example: moref vm-42 and diskKey 2000 give the key vm-42:2000.
                serverObjectRef.key = string.Format("{0}:{1}", vmMorefValue, diskKey);
                serverObjectRef.serverUuid = vcUuid;
                serverObjectRef.objectType = "virtualDiskId";

                PbmProfileId[] associatedProfiles = m_service.PbmQueryAssociatedProfile(m_serviceContent.profileManager,
                                                                                        serverObjectRef);
                if (associatedProfiles != null)
                {
                    foreach (PbmProfileId pbmProfileId in associatedProfiles)
                    {
                        return pbmProfileId.uniqueId;

                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.error("exception - {0}", ex.ToString());
            }

            return "";
        }

        /// <summary>
        /// Calls RetrieveContent once per profile id, so the cost grows with the number of
        /// policies. Returns the first exact, case-sensitive name match, "" when none matches and
        /// null when the query fails.
        /// </summary>
        public string FindProfileByName(string profileName)
        {
            try
            {
                PbmProfileId[] profileIds = m_service.PbmQueryProfile(m_serviceContent.profileManager, StorageResource(), null);

                // A null array from the query means no profiles, so nothing matches.
                foreach (PbmProfileId pbmProfileId in profileIds ?? new PbmProfileId[0])
                {
                    PbmProfileId[] pbmId = new PbmProfileId[1];
                    pbmId[0] = pbmProfileId;
                    PbmProfile[] profiles = m_service.PbmRetrieveContent(m_serviceContent.profileManager, pbmId);
                    foreach (var profile in profiles)
                    {
                        if (profile.name == profileName)
                            return pbmProfileId.uniqueId;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.error("exception - {0}", ex.ToString());
                // A failed query is not the same as a missing profile: DeleteProfile must not
                // report it as deleted.
                return null;
            }

            return "";
        }

        public string GetProfileName(string strProfileId)
        {
            try
            {
                PbmProfileId pbmId = new PbmProfileId();
                pbmId.uniqueId = strProfileId;
                PbmProfileId[] pbmIdArray = new PbmProfileId[1];
                pbmIdArray[0] = pbmId;
                PbmProfile[] pbmProfiles = m_service.PbmRetrieveContent(m_serviceContent.profileManager, pbmIdArray);
                // Returns the first profile's name; an empty result array falls through to "".
                foreach (PbmProfile profile in pbmProfiles)
                    return profile.name;
            }
            catch (Exception ex)
            {
                m_logger.error("exception - {0}", ex.ToString());
            }

            return "";
        }

        public bool CheckProfileForCapability(string strProfileId, string capabilityId)
        {
            PbmProfileId pbmId = new PbmProfileId();
            pbmId.uniqueId = strProfileId;
            // The string id is wrapped so the private overload can also take ids straight from
            // PbmQueryProfile, as FindProfileWithCapability does.
            return CheckProfileForCapability(pbmId, capabilityId);
        }

        private bool CheckProfileForCapability(PbmProfileId profileId, string capabilityId)
        {
            PbmProfileId[] pbmIdArray = new PbmProfileId[1];
            pbmIdArray[0] = profileId;
            PbmProfile[] profiles = m_service.PbmRetrieveContent(m_serviceContent.profileManager, pbmIdArray);
            foreach (var profile in profiles)
            {
                // Only capability profiles with sub-profile constraints are searched; any other
                // profile or constraint kind gives false.
                if ( (profile as PbmCapabilityProfile) != null)
                {
                    var capabilityProfile = profile as PbmCapabilityProfile;
                    if ((capabilityProfile.constraints as PbmCapabilitySubProfileConstraints) != null)
                    {
                        var subprofiles = capabilityProfile.constraints as PbmCapabilitySubProfileConstraints;
                        foreach (var subprofile in subprofiles.subProfiles)
                        {
                            foreach (var capability in subprofile.capability)
                            {
                                // Matching is on capability id alone, in any rule set of the
                                // profile.
                                if (capability.id.id == capabilityId)
                                    return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        //
        // This is an Expensive operation at scale
        // 
        public string FindProfileWithCapability(string capabilityId)
        {
            try
            {
                PbmProfileId[] profileIds = m_service.PbmQueryProfile(m_serviceContent.profileManager, StorageResource(), null);

                // A null id array throws in this loop, and the exception is caught and logged,
                // giving "".
                foreach (PbmProfileId pbmProfileId in profileIds)
                {
                    if (CheckProfileForCapability(pbmProfileId, capabilityId))
                        return pbmProfileId.uniqueId;
                }
            }
            catch (Exception ex)
            {
                m_logger.error("exception - {0}", ex.ToString());
            }

            return "";
        }

        public bool DeleteProfile(string profileName)
        {
            try
            {
                string  strPbmProfileId = FindProfileByName(profileName);
                // Null means the name lookup itself failed, so the profile's state is unknown and
                // the delete reports failure.
                if (strPbmProfileId == null)
                    return false;
                if (string.IsNullOrEmpty(strPbmProfileId))
                {
                    // A name with no profile counts as already deleted, so repeating a delete
                    // succeeds.
                    m_logger.error("Couldn't find profile:{0}, Returning success", profileName);
                    return true;
                }
                
                PbmProfileId profileId = new PbmProfileId();
                profileId.uniqueId = strPbmProfileId;

                // Only virtualDiskId associations are checked. Any found stop the delete, and each
                // one is logged.
                PbmServerObjectRef[] objectRefs = m_service.PbmQueryAssociatedEntity(m_serviceContent.profileManager,
                                                                                profileId, "virtualDiskId");

                if (objectRefs != null && objectRefs.Length > 0)
                {
                    m_logger.error("Error deleting profile:{0}, profile is still associated with following entities", profileName);
                    foreach (PbmServerObjectRef oRef in objectRefs)
                    {
                        m_logger.error("Entity Key:{0} ObjectType:{1} ServerUuid:{2} ", oRef.key, oRef.objectType, oRef.serverUuid);
                    }

                    return false;
                }
                // The delete reports success unless PbmDelete throws.
                m_service.PbmDelete(m_serviceContent.profileManager, new PbmProfileId[1] { profileId });
                return true;
            }
            catch (Exception ex)
            {
                m_logger.error("exception - {0}", ex.ToString());
            }

            return false;
        }

        public List<string> GetCompatibleDatastores(string storagePolicyID, List<string> dsMorefList)
        {
            List<string> compatibleDs = new List<string>();

            PbmProfileId storagePolicy = new PbmProfileId();
            storagePolicy.uniqueId = storagePolicyID;

            // Each moref becomes a Datastore hub in input order; an empty input list sends an
            // empty array.
            PbmPlacementHub[] hubs = new PbmPlacementHub[dsMorefList.Count];
            int i = 0;
            foreach (string dsMoref in dsMorefList)
            {
                var dsHub = new PbmPlacementHub();
                dsHub.hubType = "Datastore";

                dsHub.hubId = dsMoref;
                hubs[i++] = dsHub;
            }

            // The placement solver from the service content is used here, not the profile manager.
            var placementCompatibilityResult = m_service.PbmCheckCompatibility(m_serviceContent.placementSolver, hubs, storagePolicy);
            if (placementCompatibilityResult != null)
            {
                foreach (var compatibleEntity in placementCompatibilityResult)
                {
                    // A hub that is not compatible comes back with an error.
                    if (compatibleEntity.error == null)
                        compatibleDs.Add(compatibleEntity.hub.hubId);
                }

                // Example: three hubs with one erroring give a two-item list. If all three error,
                // the list is empty rather than null.
                return compatibleDs;
            }

            m_logger.error("No compatible datastore is found.");
            return null;
        }
    }
}
