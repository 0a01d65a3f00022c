// Stand-in for VMware's vSphere SDK client (outside code that no registry serves): the managed object
// reference and the event-based asynchronous members of VimService that the library calls.
using System;
using System.ComponentModel;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Vim25Api
{
    public class ManagedObjectReference
    {
        [XmlAttribute("type")]
        public string type;
        [XmlText]
        public string Value;
    }

    public partial class VimService
    {
        public event AsyncCompletedEventHandler RescanAllHbaCompleted;
        public event AsyncCompletedEventHandler RescanVmfsCompleted;

        public void RescanAllHbaAsync(ManagedObjectReference _this, object userState)
        {
            InvokeAsync("RescanAllHba", new object[] { _this }, arg => Completed(RescanAllHbaCompleted, arg), userState);
        }

        public void RescanVmfsAsync(ManagedObjectReference _this, object userState)
        {
            InvokeAsync("RescanVmfs", new object[] { _this }, arg => Completed(RescanVmfsCompleted, arg), userState);
        }

        private void Completed(AsyncCompletedEventHandler handler, object arg)
        {
            InvokeCompletedEventArgs e = (InvokeCompletedEventArgs)arg;
            if (handler != null)
                handler(this, new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
        }
    }
}
