using DrameRex.Domain;
using System.Collections.Generic;

namespace DrameRex.Migration.Dto
{
    /// <summary>
    /// Leaf of the selection tree holding one group's endpoints; it never has children, so it is
    /// never indeterminate.
    /// </summary>
    public class ClientCollection : NotifyPropertyChangedBase, IGroupChild
    {
        
        public int Count { get; set; }

        public string CountText
        {
            get
            {
                // Singular only for exactly one: 1 gives "(1 Endpoint)", while 0 and 2 give "(0
                // Endpoints)" and "(2 Endpoints)".
                return Count == 1 ? 
                    string.Format("({0} Endpoint)", Count) : 
                    string.Format("({0} Endpoints)", Count);
            }
        }

        public IEnumerable<TBL_Client> Clients { get; set; }

        private bool isSelected;
        public bool? IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    // A null value is stored as false.
                    isSelected = value.GetValueOrDefault();
                    FirePropertyChanged("IsSelected");
                }
            }
        }

        public bool HasSelectedChild
        {
            get
            {
                return false;
            }
        }
    }
}
