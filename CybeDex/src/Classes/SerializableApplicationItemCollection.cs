/*
 * A list of ApplicationItem marked as a collection data contract so DataContractSerializer can
 * write and read it; one constructor starts empty and the other copies the given items.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CybeDex.Classes
{
    [CollectionDataContract]
    [KnownType(typeof (ApplicationItem))]
    [KnownType(typeof (List<ApplicationItem>))]
    public class SerializableApplicationItemCollection : List<ApplicationItem>
    {
        public SerializableApplicationItemCollection(IEnumerable<ApplicationItem> apps) : base(apps)
        {
        }

        public SerializableApplicationItemCollection()
        {
        }
    }
}
