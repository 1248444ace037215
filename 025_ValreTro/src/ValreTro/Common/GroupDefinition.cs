/*
 * Describes a named, serializable definition with its own ID and a GroupID, raising a property
 * change only when a value changes; CopyFrom copies all three values from another instance.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;
using Calrevel;

namespace ValreTro.Common
{
    [DataContract]
    public class GroupDefinition : PropertyChangedBase
    {
        private int id;
        /// <summary>
        /// GroupID starts at -1 rather than 0 until it is set or copied.
        /// </summary>
        private int groupID = -1;
        private string name;

        [DataMember]
        public int ID
        {
            get { return id; }
            set
            {
                if (id != value)
                {
                    id = value;
                    OnPropertyChanged("ID");
                }
            }
        }

        [DataMember]
        public int GroupID
        {
            get { return groupID; }
            set
            {
                if (groupID != value)
                {
                    groupID = value;
                    OnPropertyChanged("GroupID");
                }
            }
        }

        [DataMember]
        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public virtual void CopyFrom(GroupDefinition copyFrom)
        {
            // A null source is ignored; GroupID is written before ID, so change notifications
            // arrive in that order.
            if (copyFrom == null) return;
            GroupID = copyFrom.GroupID;
            ID = copyFrom.ID;
            Name = copyFrom.Name;
        }
       
    }
}
