/*
 * Exercises OVF parsing, OVF import and first class disks through a TalneRen connected to the
 * StandIn fixture. Descriptor is a format string: {0} is the size of disk.vmdk and {1} holds extra
 * attributes for its Disk element. That one template serves a parse check, imports with two
 * capacity units and a variant without networks or properties. An import calls StartOVFImport,
 * PUTs the disk bytes to the lease's URL, then calls UpdateOVFImportProgress and FinishOVFImport
 * in that order, and reads the disk back to compare bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using VMInfoPropFlags;
using Xunit;

namespace VISDKWrapper.Tests
{
    public class OvfTests : IClassFixture<StandIn>, IDisposable
    {
        /// <summary>
        /// DC and DS name the datacenter and the datastore of host DC0_H0 that every import and
        /// disk call targets.
        /// </summary>
        private const string DC = "DC0", DS = "LocalDS_0";
        private readonly StandIn m_vc;
        private readonly TalneRen m_wrapper;

        // One VM with a SCSI disk from disk.vmdk, a NIC on "source net" and one property.
        private const string Descriptor = @"<?xml version=""1.0""?>
<Envelope xmlns=""http://schemas.dmtf.org/ovf/envelope/1"" xmlns:ovf=""http://schemas.dmtf.org/ovf/envelope/1""
  xmlns:vssd=""http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_VirtualSystemSettingData""
  xmlns:rasd=""http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ResourceAllocationSettingData"">
  <References><File ovf:id=""file1"" ovf:href=""disk.vmdk"" ovf:size=""{0}""/></References>
  <DiskSection><Info>disks</Info><Disk ovf:diskId=""vmdisk1"" ovf:fileRef=""file1"" {1}/></DiskSection>
  <NetworkSection><Info>networks</Info><Network ovf:name=""source net""><Description>the source</Description></Network></NetworkSection>
  <VirtualSystem ovf:id=""ovfvm"">
    <Info>a VM</Info>
    <ProductSection><Info>properties</Info><Property ovf:key=""greeting"" ovf:type=""string"" ovf:value=""hi""/></ProductSection>
    <VirtualHardwareSection><Info>hardware</Info>
      <System><vssd:ElementName>Virtual Hardware Family</vssd:ElementName><vssd:InstanceID>0</vssd:InstanceID><vssd:VirtualSystemType>vmx-13</vssd:VirtualSystemType></System>
      <Item><rasd:ElementName>cpu</rasd:ElementName><rasd:InstanceID>1</rasd:InstanceID><rasd:ResourceType>3</rasd:ResourceType><rasd:VirtualQuantity>2</rasd:VirtualQuantity></Item>
      <Item><rasd:ElementName>memory</rasd:ElementName><rasd:InstanceID>2</rasd:InstanceID><rasd:ResourceType>4</rasd:ResourceType><rasd:VirtualQuantity>64</rasd:VirtualQuantity></Item>
      <Item><rasd:ElementName>scsi</rasd:ElementName><rasd:InstanceID>3</rasd:InstanceID><rasd:ResourceSubType>lsilogic</rasd:ResourceSubType><rasd:ResourceType>6</rasd:ResourceType></Item>
      <Item><rasd:ElementName>disk</rasd:ElementName><rasd:HostResource>ovf:/disk/vmdisk1</rasd:HostResource><rasd:InstanceID>4</rasd:InstanceID><rasd:Parent>3</rasd:Parent><rasd:ResourceType>17</rasd:ResourceType></Item>
      <Item><rasd:Connection>source net</rasd:Connection><rasd:ElementName>nic</rasd:ElementName><rasd:InstanceID>5</rasd:InstanceID><rasd:ResourceSubType>E1000</rasd:ResourceSubType><rasd:ResourceType>10</rasd:ResourceType></Item>
    </VirtualHardwareSection>
  </VirtualSystem>
</Envelope>";

        public OvfTests(StandIn vc)
        {
            m_vc = vc;
            m_wrapper = vc.Connect();
        }

        public void Dispose()
        {
            m_wrapper.Disconnect();
        }

        [Fact]
        public void ParseOVFReadsNameNetworksAndProperties()
        {
            SVMInfoLib vm;
            List<string> properties;
            // Format arguments 5 and empty give a disk of size 5 with no capacity attribute, which
            // is enough for parsing. The out list holds property keys, here only greeting.
            Assert.True(m_wrapper.ParseOVF(string.Format(Descriptor, 5, ""), out vm, out properties));
            Assert.Equal("ovfvm", vm.strName);
            Assert.Equal("source net", vm.networkCards[0].networkName);
            Assert.Equal(new[] { "greeting" }, properties);

            // A truncated document makes ParseOVF return false and leaves a message in
            // GetLastErrorString.
            Assert.False(m_wrapper.ParseOVF("<Envelope", out vm, out properties));
            Assert.NotEmpty(m_wrapper.GetLastErrorString());
        }

        [Fact]
        public void ImportAnOVFUploadItsDiskAndReadTheVMBack()
        {
            // A Guid in the content makes each run's bytes unique, so the download check cannot
            // pass on a file left over from another run.
            byte[] disk = Encoding.ASCII.GetBytes("disk bytes " + Guid.NewGuid());
            var props = new List<SVMOptionValueLib> { new SVMOptionValueLib { key = "greeting", value = "hello" } };
            string lease, descriptor = "";
            List<SVMOptionValueLib> uploads;
            // A capacity in bytes (the default unit) and one in MB.
            foreach (var c in new[] { Tuple.Create("imported", @"ovf:capacity=""1048576""", 1048576L),
                Tuple.Create("imported2", @"ovf:capacity=""2"" ovf:capacityAllocationUnits=""byte * 2^20""", 2097152L) })
            {
                // Each case gives the VM name, the extra Disk attributes and the expected size.
                // Capacity 1048576 in the default byte unit stays 1048576 bytes, while capacity 2
                // in byte * 2^20 is 2 × 1048576 = 2097152.
                descriptor = string.Format(Descriptor, disk.Length, c.Item2);
                SVMInfoLib vm = new SVMInfoLib { strName = c.Item1, hostName = "DC0_H0", strDataStoreName = DS };
                vm.networkCards = new List<SVMNetworkCardLib> { new SVMNetworkCardLib { networkName = "VM Network" } };
                // The error string is passed as the assertion message, so a failed import shows
                // why.
                Assert.True(m_wrapper.StartOVFImport(descriptor, ref vm, out lease, out uploads, props), m_wrapper.GetLastErrorString());
                Assert.Equal(c.Item1, vm.strName);
                // The single upload entry is keyed by the file's href from References and holds
                // the URL to PUT that file to.
                Assert.Equal("disk.vmdk", uploads[0].key);

                using (var client = new WebClient())
                    client.UploadData(uploads[0].value.Replace("https://*/", "https://" + new Uri(m_vc.Url).Authority + "/"), "PUT", disk);
                Assert.True(m_wrapper.UpdateOVFImportProgress(lease, 100));
                Assert.True(m_wrapper.FinishOVFImport(lease, ref vm));
                Assert.Equal(c.Item1, vm.strName);
                Assert.Equal(2, vm.numOfCPU);
                Assert.Equal(64, vm.memorySizeInMB);
                // Once FinishOVFImport has completed the lease, further progress updates on it
                // fail.
                Assert.False(m_wrapper.UpdateOVFImportProgress(lease, 100));
                // The imported disk is the only entry that is not a CD-ROM, and its capacity must
                // equal the Disk element's value in bytes.
                SDiskLib imported = m_wrapper.GetVMInfoForVM(c.Item1, "", "", S_VM_PROP.VM_PROP_ALL, 0).diskList.Single(d => d.nCDRomDevice == 0);
                Assert.Equal(c.Item3, imported.llMaxSizeInBytes);
                // For a name like [LocalDS_0] imported/disk.vmdk, skipping the bracket and the
                // space after it leaves imported/disk.vmdk. That splits into folder imported and
                // file disk.vmdk for the download.
                string file = imported.strFileName.Substring(imported.strFileName.IndexOf(']') + 2), local = Path.GetTempFileName();
                // DownloadDatastoreFile returns 1 on success, and the local copy must match the
                // uploaded bytes exactly.
                Assert.Equal(1, m_wrapper.DownloadDatastoreFile(Path.GetFileName(file), Path.GetDirectoryName(file), DS, DC, local));
                Assert.Equal(disk, File.ReadAllBytes(local));
                File.Delete(local);
            }

            // A property the descriptor lacks, a datastore that does not exist.
            SVMInfoLib other = new SVMInfoLib { strName = "imported3", hostName = "DC0_H0", strDataStoreName = DS };
            props[0] = new SVMOptionValueLib { key = "nosuch", value = "x" };
            // descriptor still holds the last loop case. A property key that the descriptor does
            // not declare is rejected and named in the error.
            Assert.False(m_wrapper.StartOVFImport(descriptor, ref other, out lease, out uploads, props));
            Assert.Contains("nosuch", m_wrapper.GetLastErrorString());
            other.strDataStoreName = "NoSuchDS";
            // With an empty property list the unknown key cannot fail first, so the error names
            // the missing datastore.
            Assert.False(m_wrapper.StartOVFImport(descriptor, ref other, out lease, out uploads, new List<SVMOptionValueLib>()));
            Assert.Contains("NoSuchDS", m_wrapper.GetLastErrorString());

            // A descriptor with no networks and no properties.
            string bare = string.Join("\n", descriptor.Split('\n').Where(l => !l.Contains("source net") && !l.Contains("<ProductSection>")));
            // bare drops the NetworkSection line, the NIC item (both contain source net) and the
            // ProductSection line. The import still starts and yields the same upload key.
            SVMInfoLib plain = new SVMInfoLib { strName = "imported4", hostName = "DC0_H0", strDataStoreName = DS };
            plain.networkCards = new List<SVMNetworkCardLib> { new SVMNetworkCardLib { networkName = "VM Network" } };
            Assert.True(m_wrapper.StartOVFImport(bare, ref plain, out lease, out uploads, new List<SVMOptionValueLib>()), m_wrapper.GetLastErrorString());
            Assert.Equal("imported4", plain.strName);
            Assert.Equal("disk.vmdk", uploads[0].key);
        }

        [Fact]
        public void CreateDeleteAndRegisterFirstClassDisks()
        {
            // Deleting a disk name that does not exist returns true, and, as checked below, leaves
            // existing files untouched.
            Assert.True(m_wrapper.DeleteFirstClassDisk("none", DS));
            Assert.True(m_wrapper.CreateFirstClassDisk("fcd1", DS, 1, true, false));
            // Disk files are listed from the datastore's fcd folder with the *.vmdk pattern;
            // deleting fcd1 empties that listing.
            List<string> files = m_wrapper.GetFilesOnDSForHost("DC0_H0", DS, "fcd", "*.vmdk", false);
            Assert.NotEmpty(files);
            Assert.True(m_wrapper.DeleteFirstClassDisk("none", DS));
            Assert.Equal(files, m_wrapper.GetFilesOnDSForHost("DC0_H0", DS, "fcd", "*.vmdk", false));
            Assert.True(m_wrapper.DeleteFirstClassDisk("fcd1", DS));
            Assert.Empty(m_wrapper.GetFilesOnDSForHost("DC0_H0", DS, "fcd", "*.vmdk", false));

            string local = Path.GetTempFileName();
            File.WriteAllText(local, "a disk");
            // The folder takes the bracketed datastore path form, while uploads take folder and
            // datastore as separate arguments.
            Assert.Equal(1, m_wrapper.CreateDataStoreFolder("[" + DS + "] reg", DC));
            // A disk is its descriptor and its flat extent.
            Assert.Equal(1, m_wrapper.UploadDatastoreFile("r.vmdk", "reg", DS, DC, local));
            Assert.Equal(1, m_wrapper.UploadDatastoreFile("r-flat.vmdk", "reg", DS, DC, local));
            File.Delete(local);
            // Registering succeeds once; the same file again, or a file that is not there, fails.
            // Deleting by the registered name removes both files from reg.
            Assert.True(m_wrapper.RegisterFirstClassDisk("r.vmdk", "reg", DS, DC, "registered"));
            Assert.False(m_wrapper.RegisterFirstClassDisk("r.vmdk", "reg", DS, DC, "again"));
            Assert.False(m_wrapper.RegisterFirstClassDisk("none.vmdk", "reg", DS, DC, "none"));
            Assert.True(m_wrapper.DeleteFirstClassDisk("registered", DS));
            Assert.Empty(m_wrapper.GetFilesOnDSForHost("DC0_H0", DS, "reg", "", false));

            Assert.False(m_wrapper.CreateFirstClassDisk("fcd2", "NoSuchDS", 1, true, false));
            Assert.False(m_wrapper.DeleteFirstClassDisk("fcd2", "NoSuchDS"));
        }
    }
}
