/*
 * Wraps a List<T>.Enumerator in one small class per element type, so code can walk a typed list
 * without handling the enumerator struct directly. Every class follows the same three steps: the
 * static GetEnumerator builds a wrapper from a list, then MoveNext and Current are called in turns
 * until MoveNext returns false. The only state in each wrapper is its enumerator field, set once
 * by the factory and advanced by each MoveNext. A wrapper makes one forward pass over its list and
 * has no way to restart.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace VISDKWrapper
{
    /// <summary>
    /// Walks a List&lt;String&gt; one item at a time. Every wrapper below repeats this exact shape,
    /// so a change to the pattern here usually has to be repeated in each class.
    /// </summary>
    public class SStringInfoLibListEnumerator
    {
        /// <summary>
        /// List&lt;T&gt;.Enumerator is a struct, so it is kept in a mutable field. MoveNext then
        /// advances this stored value in place. Marking the field readonly, or copying it into a
        /// local, would make each call work on a copy and lose the position.
        /// </summary>
        List<System.String>.Enumerator enumerator;

        /// <summary>
        /// Builds the wrapper around lst. A null list throws NullReferenceException here. Adding to
        /// or removing from lst after this point makes the next MoveNext throw
        /// InvalidOperationException.
        /// </summary>
        static SStringInfoLibListEnumerator GetEnumerator(List<System.String> lst)
        {
            SStringInfoLibListEnumerator e = new SStringInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        /// <summary>
        /// Returns false once every item has been passed. For an empty list, the very first call
        /// already returns false.
        /// </summary>
        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// Read this only after MoveNext has returned true. Before the first MoveNext, or after the
        /// end, it does not hold an item of the list.
        /// </summary>
        String Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SHostInfoLib&gt; with the same factory, MoveNext and Current steps as the
    /// string wrapper.
    /// </summary>
    public class SHostInfoLibListEnumerator
    {
        List<SHostInfoLib>.Enumerator enumerator;

        /// <summary>
        /// Each call builds a new wrapper positioned before the first host, so two calls on the
        /// same list give two independent passes.
        /// </summary>
        static SHostInfoLibListEnumerator GetEnumerator(List<SHostInfoLib> lst)
        {
            SHostInfoLibListEnumerator e = new SHostInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SHostInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SVMInfoLib&gt;. There is no Reset, so walking the list again means calling
    /// GetEnumerator again.
    /// </summary>
    public class SVMInfoLibListEnumerator
    {
        List<SVMInfoLib>.Enumerator enumerator;

        static SVMInfoLibListEnumerator GetEnumerator(List<SVMInfoLib> lst)
        {
            SVMInfoLibListEnumerator e = new SVMInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SVMInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SFileLayoutLib&gt; in the order the list holds its items.
    /// </summary>
    public class SFileLayoutLibListEnumerator
    {
        List<SFileLayoutLib>.Enumerator enumerator;

        static SFileLayoutLibListEnumerator GetEnumerator(List<SFileLayoutLib> lst)
        {
            SFileLayoutLibListEnumerator e = new SFileLayoutLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SFileLayoutLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SDiskLib&gt;. Items come back in list index order, from 0 to Count - 1.
    /// </summary>
    public class SDiskLibListEnumerator
    {
        List<SDiskLib>.Enumerator enumerator;

        static SDiskLibListEnumerator GetEnumerator(List<SDiskLib> lst)
        {
            SDiskLibListEnumerator e = new SDiskLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        /// <summary>
        /// For a list of three disks, this returns true three times and then false.
        /// </summary>
        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SDiskLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SDiskControllerLib&gt; using the same stored-struct pattern.
    /// </summary>
    public class SDiskControllerLibListEnumerator
    {
        List<SDiskControllerLib>.Enumerator enumerator;

        static SDiskControllerLibListEnumerator GetEnumerator(List<SDiskControllerLib> lst)
        {
            SDiskControllerLibListEnumerator e = new SDiskControllerLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SDiskControllerLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SVMFileLib&gt;. The list must not change while the walk is in progress.
    /// </summary>
    public class SVMFileLibListEnumerator
    {
        List<SVMFileLib>.Enumerator enumerator;

        static SVMFileLibListEnumerator GetEnumerator(List<SVMFileLib> lst)
        {
            SVMFileLibListEnumerator e = new SVMFileLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SVMFileLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SGuestFileLib&gt;, one item for each MoveNext that returns true.
    /// </summary>
    public class SGuestFileLibListEnumerator
    {
        List<SGuestFileLib>.Enumerator enumerator;

        static SGuestFileLibListEnumerator GetEnumerator(List<SGuestFileLib> lst)
        {
            SGuestFileLibListEnumerator e = new SGuestFileLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SGuestFileLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SVMNetworkCardLib&gt;. An empty list gives no items at all.
    /// </summary>
    public class SVMNetworkCardLibListEnumerator
    {
        List<SVMNetworkCardLib>.Enumerator enumerator;

        static SVMNetworkCardLibListEnumerator GetEnumerator(List<SVMNetworkCardLib> lst)
        {
            SVMNetworkCardLibListEnumerator e = new SVMNetworkCardLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SVMNetworkCardLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SSnapshotLib&gt; in list order. That is the order the list was filled, not
    /// an order derived from the snapshots themselves.
    /// </summary>
    public class SSnapshotLibListEnumerator
    {
        List<SSnapshotLib>.Enumerator enumerator;

        static SSnapshotLibListEnumerator GetEnumerator(List<SSnapshotLib> lst)
        {
            SSnapshotLibListEnumerator e = new SSnapshotLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SSnapshotLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SDatastoreInfoLib&gt; with the same factory, MoveNext and Current steps.
    /// </summary>
    public class SDatastoreInfoLibListEnumerator
    {
        List<SDatastoreInfoLib>.Enumerator enumerator;

        static SDatastoreInfoLibListEnumerator GetEnumerator(List<SDatastoreInfoLib> lst)
        {
            SDatastoreInfoLibListEnumerator e = new SDatastoreInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SDatastoreInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SInventoryInfoLib&gt;.
    /// </summary>
    public class SInventoryInfoLibListEnumerator
    {
        List<SInventoryInfoLib>.Enumerator enumerator;

        static SInventoryInfoLibListEnumerator GetEnumerator(List<SInventoryInfoLib> lst)
        {
            SInventoryInfoLibListEnumerator e = new SInventoryInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SInventoryInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SDataCenterInfoLib&gt;. SDataCenterInfoLibListEnumerator wraps the same
    /// element type and behaves identically, so either class can walk such a list.
    /// </summary>
    public class SDataCenterInfoListEnumerator
    {
        List<SDataCenterInfoLib>.Enumerator enumerator;

        /// <summary>
        /// Only the list element type matters here. The class name differs from its sibling, but
        /// the list it accepts is the same type.
        /// </summary>
        static SDataCenterInfoListEnumerator GetEnumerator(List<SDataCenterInfoLib> lst)
        {
            SDataCenterInfoListEnumerator e = new SDataCenterInfoListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SDataCenterInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SClusterInfoLib&gt;.
    /// </summary>
    public class SClusterInfoLibListEnumerator
    {
        List<SClusterInfoLib>.Enumerator enumerator;

        static SClusterInfoLibListEnumerator GetEnumerator(List<SClusterInfoLib> lst)
        {
            SClusterInfoLibListEnumerator e = new SClusterInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SClusterInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SDataCenterInfoLib&gt;, following the naming used by the other Lib wrappers.
    /// </summary>
    public class SDataCenterInfoLibListEnumerator
    {
        List<SDataCenterInfoLib>.Enumerator enumerator;

        static SDataCenterInfoLibListEnumerator GetEnumerator(List<SDataCenterInfoLib> lst)
        {
            SDataCenterInfoLibListEnumerator e = new SDataCenterInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SDataCenterInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SResourcePoolInfoLib&gt;.
    /// </summary>
    public class SResourcePoolInfoLibListEnumerator
    {
        List<SResourcePoolInfoLib>.Enumerator enumerator;

        static SResourcePoolInfoLibListEnumerator GetEnumerator(List<SResourcePoolInfoLib> lst)
        {
            SResourcePoolInfoLibListEnumerator e = new SResourcePoolInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        /// <summary>
        /// Each true result moves the position to the next pool. The position never moves backward.
        /// </summary>
        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SResourcePoolInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SVAppInfoLib&gt;.
    /// </summary>
    public class SVAppInfoLibListEnumerator
    {
        List<SVAppInfoLib>.Enumerator enumerator;

        static SVAppInfoLibListEnumerator GetEnumerator(List<SVAppInfoLib> lst)
        {
            SVAppInfoLibListEnumerator e = new SVAppInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SVAppInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SNetworkInfoLib&gt; using the same stored-struct pattern.
    /// </summary>
    public class SNetworkInfoLibListEnumerator
    {
        List<SNetworkInfoLib>.Enumerator enumerator;

        static SNetworkInfoLibListEnumerator GetEnumerator(List<SNetworkInfoLib> lst)
        {
            SNetworkInfoLibListEnumerator e = new SNetworkInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SNetworkInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SHostStorageAdapterInfoLib&gt;.
    /// </summary>
    public class SHostStorageAdapterInfoLibListEnumerator
    {
        List<SHostStorageAdapterInfoLib>.Enumerator enumerator;

        static SHostStorageAdapterInfoLibListEnumerator GetEnumerator(List<SHostStorageAdapterInfoLib> lst)
        {
            SHostStorageAdapterInfoLibListEnumerator e = new SHostStorageAdapterInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SHostStorageAdapterInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SHostNetworkAdapterInfoLib&gt;.
    /// </summary>
    public class SHostNetworkAdapterInfoLibListEnumerator
    {
        List<SHostNetworkAdapterInfoLib>.Enumerator enumerator;

        static SHostNetworkAdapterInfoLibListEnumerator GetEnumerator(List<SHostNetworkAdapterInfoLib> lst)
        {
            SHostNetworkAdapterInfoLibListEnumerator e = new SHostNetworkAdapterInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SHostNetworkAdapterInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SSCSILUNInfoLib&gt;.
    /// </summary>
    public class SSCSILUNInfoLibListEnumerator
    {
        List<SSCSILUNInfoLib>.Enumerator enumerator;

        static SSCSILUNInfoLibListEnumerator GetEnumerator(List<SSCSILUNInfoLib> lst)
        {
            SSCSILUNInfoLibListEnumerator e = new SSCSILUNInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SSCSILUNInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SVMOwnerInfoLib&gt;.
    /// </summary>
    public class SVMOwnerInfoLibListEnumerator
    {
        List<SVMOwnerInfoLib>.Enumerator enumerator;

        static SVMOwnerInfoLibListEnumerator GetEnumerator(List<SVMOwnerInfoLib> lst)
        {
            SVMOwnerInfoLibListEnumerator e = new SVMOwnerInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SVMOwnerInfoLib Current()
        {
            return enumerator.Current;
        }

    } // SVMOwnerInfoLibListEnumerator


    /// <summary>
    /// Walks a List&lt;SVMOptionValueLib&gt;.
    /// </summary>
    public class SVMOptionValueLibListEnumerator
    {
        List<SVMOptionValueLib>.Enumerator enumerator;

        static SVMOptionValueLibListEnumerator GetEnumerator(List<SVMOptionValueLib> lst)
        {
            SVMOptionValueLibListEnumerator e = new SVMOptionValueLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SVMOptionValueLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SDiskChangeExtentLib&gt;. Extents come back in the order the list holds
    /// them, with no sorting or merging.
    /// </summary>
    public class SDiskChangeExtentLibListEnumerator
    {
        List<SDiskChangeExtentLib>.Enumerator enumerator;

        static SDiskChangeExtentLibListEnumerator GetEnumerator(List<SDiskChangeExtentLib> lst)
        {
            SDiskChangeExtentLibListEnumerator e = new SDiskChangeExtentLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SDiskChangeExtentLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SDiskBlockMapInfoLib&gt;.
    /// </summary>
    public class SDiskBlockMapInfoLibListEnumerator
    {
        List<SDiskBlockMapInfoLib>.Enumerator enumerator;

        static SDiskBlockMapInfoLibListEnumerator GetEnumerator(List<SDiskBlockMapInfoLib> lst)
        {
            SDiskBlockMapInfoLibListEnumerator e = new SDiskBlockMapInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SDiskBlockMapInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SDiskBlockMapExtentLib&gt;.
    /// </summary>
    public class SDiskBlockMapExtentLibListEnumerator
    {
        List<SDiskBlockMapExtentLib>.Enumerator enumerator;

        static SDiskBlockMapExtentLibListEnumerator GetEnumerator(List<SDiskBlockMapExtentLib> lst)
        {
            SDiskBlockMapExtentLibListEnumerator e = new SDiskBlockMapExtentLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SDiskBlockMapExtentLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SIOFilterHostResultLib&gt;.
    /// </summary>
    public class SIOFilterHostResultLibListEnumerator
    {
        List<SIOFilterHostResultLib>.Enumerator enumerator;

        static SIOFilterHostResultLibListEnumerator GetEnumerator(List<SIOFilterHostResultLib> lst)
        {
            SIOFilterHostResultLibListEnumerator e = new SIOFilterHostResultLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SIOFilterHostResultLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SGuestOSInfoLib&gt;. It is the last wrapper and follows the same pattern as
    /// all the others.
    /// </summary>
    public class SGuestOSInfoLibListEnumerator
    {
        List<SGuestOSInfoLib>.Enumerator enumerator;

        static SGuestOSInfoLibListEnumerator GetEnumerator(List<SGuestOSInfoLib> lst)
        {
            SGuestOSInfoLibListEnumerator e = new SGuestOSInfoLibListEnumerator();
            e.enumerator = lst.GetEnumerator();
            return e;
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// As in every wrapper, Current does not advance the position. Calling it twice without a
        /// MoveNext in between returns the same item.
        /// </summary>
        SGuestOSInfoLib Current()
        {
            return enumerator.Current;
        }
    }



}
