/*
 * A record collection that raises change notifications and, through ITypedList, tells binding code
 * which columns a record has. Columns come from the first record's descriptor, which builds them
 * from that record's RecordStructure. With no records, the type-level descriptor has no record and
 * yields no columns.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DALNELIO.COM.Universal.Models
{
    public class RecordsList : ObservableCollection<Record>, ITypedList
    {
        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            if (Count > 0)
            {
                return TypeDescriptor.GetProperties(this[0]);
            }
            return TypeDescriptor.GetProperties(typeof(Record));
        }

        public string GetListName(PropertyDescriptor[] listAccessors)
        {
            return "RecordsList";
        }
    }
}
