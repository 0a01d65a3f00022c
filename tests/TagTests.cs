/*
 * Tests the wrapper's tag calls against a vcsim process whose categories, tags and tag
 * associations TagStandIn makes through the REST tagging endpoints before any test runs.
 * TagStandIn opens a REST session with basic auth, creates categories and then tags, and records
 * their ids in Ids. It looks up VM morefs through a separate SOAP connection and attaches tags by
 * moref. TagTests shares that fixture and opens and closes its own TalneRen per test. It checks
 * attaching, lookups by id, path, wildcard or bare name, the tag-name cache file, and browsing
 * under \Tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>
    /// The stand-in with categories and tags made through its tagging REST service, as an administrator makes
    /// them: Env (Prod on DC0_H0_VM0 and DC0_H0_VM1, Test on DC0_C0_RP0_VM0), Team (Ops, Dev: for the attach test)
    /// and Empty (no tags).
    /// </summary>
    public class TagStandIn : StandIn
    {
        /// <summary>
        /// Maps category names ("Env") and category/tag paths ("Env/Prod") to the ids the REST
        /// service gave back.
        /// </summary>
        public readonly Dictionary<string, string> Ids = new Dictionary<string, string>();
        /// <summary>
        /// Maps VM names to the moref values that Attach and GetTagsForVM take.
        /// </summary>
        public readonly Dictionary<string, string> Morefs = new Dictionary<string, string>();
        // The tag name-to-id cache file for this server; a file left by an earlier stand-in is removed.
        public readonly string Cache;
        private readonly string m_base;
        private readonly string m_session;

        public TagStandIn()
        {
            // Accepts every server certificate for later .NET web requests in this process, so
            // WebClient can reach the https REST URL.
            ServicePointManager.ServerCertificateValidationCallback = (a, b, c, d) => true;
            // The REST base is the SOAP URL with "/sdk" replaced, so ".../sdk" becomes
            // ".../rest/com/vmware/cis/".
            m_base = Url.Replace("/sdk", "/rest/com/vmware/cis/");
            // The name is the server's host plus "TagNameToID.cache", inside the directory
            // CVPIWrapper reports for job results.
            Cache = Path.Combine(new CVVSWrapperLibManaged.CVPIWrapper().getJobResultsDirectory(), new Uri(Url).Host + "TagNameToID.cache");
            File.Delete(Cache);
            // Must run while m_session is still null: Post then sends basic auth, and the value
            // returned is the session id every later Post sends.
            m_session = Post("session", "");
            // Categories come first because each tag's create spec needs its category id from Ids.
            foreach (string category in new[] { "Env", "Team", "Empty" })
                Ids[category] = Post("tagging/category", "{\"create_spec\":{\"name\":\"" + category +
                    "\",\"description\":\"\",\"cardinality\":\"MULTIPLE\",\"associable_types\":[]}}");
            // A path is split on '/': the second part becomes the tag name, and the first picks
            // the category id.
            foreach (string tag in new[] { "Env/Prod", "Env/Test", "Team/Ops", "Team/Dev" })
                Ids[tag] = Post("tagging/tag", "{\"create_spec\":{\"name\":\"" + tag.Split('/')[1] +
                    "\",\"description\":\"\",\"category_id\":\"" + Ids[tag.Split('/')[0]] + "\"}}");

            CVVSWrapperLibManaged.EvDebugWrapper logger = new CVVSWrapperLibManaged.EvDebugWrapperNative("tests", "VISDKWrapperTests", 1);
            // The SOAP connection is opened and closed here, so it is not among the connections
            // StandIn disconnects.
            SvcConnection connection = new SvcConnection("ServiceInstance", logger);
            Assert.True(connection.Connect(Url, User, Password));
            foreach (string vm in new[] { "DC0_H0_VM0", "DC0_H0_VM1", "DC0_C0_RP0_VM0", "DC0_C0_RP0_VM1" })
                Morefs[vm] = new VMUtils(connection, logger)._GetMorefFromVMName(vm, "").Value;
            connection.Disconnect();
            Attach(Morefs["DC0_H0_VM0"], "Env/Prod");
            Attach(Morefs["DC0_H0_VM1"], "Env/Prod");
            Attach(Morefs["DC0_C0_RP0_VM0"], "Env/Test");
        }

        // Posts a request and gives back the answer's string value, if any.
        public string Post(string path, string json)
        {
            // A new WebClient per call; UploadString throws on an HTTP error status, which fails
            // the fixture.
            WebClient client = new WebClient();
            client.Headers["Content-Type"] = "application/json";
            if (m_session == null)
                client.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
            else
                client.Headers["vmware-api-session-id"] = m_session;
            // Takes the first "value":"..." pair of the answer; when there is none,
            // Groups[1].Value is an empty string.
            return Regex.Match(client.UploadString(m_base + path, json), "\"value\":\"([^\"]*)\"").Groups[1].Value;
        }

        public void Attach(string vmMoref, params string[] tags)
        {
            // Each tag path is turned into an id through Ids, so it must be one made in the
            // constructor, else a KeyNotFoundException is thrown.
            Post("tagging/tag-association?~action=attach-multiple-tags-to-object", "{\"object_id\":{\"type\":\"VirtualMachine\",\"id\":\"" +
                vmMoref + "\"},\"tag_ids\":[\"" + string.Join("\",\"", tags.Select(t => Ids[t])) + "\"]}");
        }
    }

    public class TagTests : IClassFixture<TagStandIn>, IDisposable
    {
        private readonly TagStandIn m_vc;
        private readonly TalneRen m_wrapper;

        public TagTests(TagStandIn vc)
        {
            m_vc = vc;
            m_wrapper = vc.Connect();
        }

        public void Dispose()
        {
            // Disconnects this test's connection as soon as the test ends.
            m_wrapper.Disconnect();
        }

        private string[] Tags(string vmMoref)
        {
            // Sorted tag names, so the order the wrapper gives does not matter.
            return m_wrapper.GetTagsForVM(vmMoref).Select(t => t.strName).OrderBy(n => n).ToArray();
        }

        private string[] VMs(List<SVMInfoLib> vms)
        {
            Assert.NotNull(vms);
            // Fails on a null list, then gives sorted names with duplicates collapsed, so a VM
            // listed twice counts once.
            return vms.Select(v => v.strName).Distinct().OrderBy(n => n).ToArray();
        }

        [Fact]
        public void AttachTagsToVMByIdOrByNameAndGetTagsForVM()
        {
            string vm = m_vc.Morefs["DC0_C0_RP0_VM1"];
            // The only looked-up VM the fixture leaves untagged.
            Assert.Empty(Tags(vm));
            SInventoryInfoLib ops = new SInventoryInfoLib { strGUID = m_vc.Ids["Team/Ops"], strName = "Ops" };
            // Attaches by tag id; the last error string becomes the failure message.
            Assert.True(m_wrapper.AttachTagsToVM(vm, new List<SInventoryInfoLib> { ops }), m_wrapper.GetLastErrorString());
            Assert.Equal(new[] { "Ops" }, Tags(vm));

            // A tag id this vCenter does not know (say from another vCenter) is attached by its name.
            SInventoryInfoLib dev = new SInventoryInfoLib { strGUID = "urn:vmomi:InventoryServiceTag:gone:GLOBAL", strName = "Dev" };
            // The moref is also accepted with a "VirtualMachine-" prefix.
            Assert.True(m_wrapper.AttachTagsToVM("VirtualMachine-" + vm, new List<SInventoryInfoLib> { dev }));
            Assert.Equal(new[] { "Dev", "Ops" }, Tags(vm));
            Assert.Equal(new[] { "Prod" }, Tags(m_vc.Morefs["DC0_H0_VM0"]));
            // An empty moref gives null.
            Assert.Null(m_wrapper.GetTagsForVM(""));
        }

        [Fact]
        public void GetVMInfoListForTagByIdCategoryAndTagOrTagName()
        {
            string[] prod = { "DC0_H0_VM0", "DC0_H0_VM1" };
            // Found by id, by category/tag path, with * wildcards in either part, or by a bare tag
            // name matched regardless of case.
            Assert.Equal(prod, VMs(m_wrapper.GetVMInfoListForTag("", m_vc.Ids["Env/Prod"], 0, 0)));
            Assert.Equal(prod, VMs(m_wrapper.GetVMInfoListForTag("Env/Prod", "", 0, 0)));
            Assert.Equal(prod, VMs(m_wrapper.GetVMInfoListForTag("E*/Pr*", "", 0, 0)));
            Assert.Equal(prod, VMs(m_wrapper.GetVMInfoListForTag("prod", "", 0, 0)));
            // A known category without that tag gives an empty list; an unknown bare name or tag
            // id gives null.
            Assert.Empty(VMs(m_wrapper.GetVMInfoListForTag("Env/Nothing", "", 0, 0)));
            Assert.Null(m_wrapper.GetVMInfoListForTag("Nothing", "", 0, 0));
            Assert.Null(m_wrapper.GetVMInfoListForTag("", "urn:vmomi:InventoryServiceTag:gone:GLOBAL", 0, 0));
        }

        [Fact]
        public void GetVMInfoListForCategoryByIdOrName()
        {
            string[] env = { "DC0_C0_RP0_VM0", "DC0_H0_VM0", "DC0_H0_VM1" };
            // A category gives every VM carrying any of its tags; "*nv" matches Env, a category
            // without tags gives an empty list and an unknown one null.
            Assert.Equal(env, VMs(m_wrapper.GetVMInfoListForCategory("", m_vc.Ids["Env"], 0, 0)));
            Assert.Equal(env, VMs(m_wrapper.GetVMInfoListForCategory("Env", "", 0, 0)));
            Assert.Equal(env, VMs(m_wrapper.GetVMInfoListForCategory("*nv", "", 0, 0)));
            Assert.Empty(VMs(m_wrapper.GetVMInfoListForCategory("Empty", "", 0, 0)));
            Assert.Null(m_wrapper.GetVMInfoListForCategory("Nothing", "", 0, 0));
        }

        [Fact]
        public void TagNamesAreLookedUpInTheCacheFileOfTheJobResultsDirectory()
        {
            // A name the file maps to a tag id is found through the file only.
            File.WriteAllText(m_vc.Cache, m_vc.Ids["Env/Test"] + ",Staging\n");
            // Staging is not a tag name on the server, so the VM tagged Env/Test is reached
            // through the file's id.
            Assert.Equal(new[] { "DC0_C0_RP0_VM0" }, VMs(m_wrapper.GetVMInfoListForTag("Staging", "", 0, 0)));
            // Prod is not in the file; it is found on the server, and its id,name line is added
            // while the Staging line stays.
            Assert.Equal(new[] { "DC0_H0_VM0", "DC0_H0_VM1" }, VMs(m_wrapper.GetVMInfoListForTag("Prod", "", 0, 0)));
            string[] lines = File.ReadAllLines(m_vc.Cache);
            Assert.Contains(m_vc.Ids["Env/Test"] + ",Staging", lines);
            Assert.Contains(m_vc.Ids["Env/Prod"] + ",Prod", lines);
        }

        [Fact]
        public void BrowseInventoryListsCategoriesTagsAndTaggedVMsUnderTags()
        {
            // BrowseInventory takes a backslash path and a root node holding the levels browsed so
            // far; "\" lists Tags among the roots.
            SInventoryInfoLib root = new SInventoryInfoLib { strName = "Tags" };
            Assert.Contains("Tags", m_wrapper.BrowseInventory("\\", root, 0, 0).Select(v => v.strName));
            root.children = m_wrapper.BrowseInventory("\\Tags", root, 0, 0);
            Assert.Equal(new[] { "Empty", "Env", "Team" }, root.children.Select(c => c.strName).OrderBy(n => n));

            int env = root.children.FindIndex(c => c.strName == "Env");
            SInventoryInfoLib envNode = root.children[env];
            // Each level's answer is set on its node before the next call, and envNode is written
            // back into the list so the tree given for \Tags\Env\Prod holds Env's children.
            envNode.children = m_wrapper.BrowseInventory("\\Tags\\Env", root, 0, 0);
            Assert.Equal(new[] { "Prod", "Test" }, envNode.children.Select(c => c.strName).OrderBy(n => n));
            root.children[env] = envNode;
            Assert.Equal(new[] { "DC0_H0_VM0", "DC0_H0_VM1" }, m_wrapper.BrowseInventory("\\Tags\\Env\\Prod", root, 0, 0).Select(v => v.strName).OrderBy(n => n));
        }
    }
}
