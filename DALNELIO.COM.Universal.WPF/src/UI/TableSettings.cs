/*
 * Holds a table's EthalonRows, NumberOfCycles and NumberOfRecords as integers kept in the base
 * class store, each under its own property name, which the matching getter and setter share.
 */
using Lanrelia.Infrastructure;

namespace DALNELIO.COM.Universal.WPF.UI
{
    public class TableSettings : BindableBase
    {
        /// <summary>
        /// Assigns through the property setters, so the values are stored under the same keys the
        /// getters read.
        /// </summary>
        public TableSettings(int ethalonRows, int numberOfCycles = 1, int numberOfRecords = 0)
        {
            EthalonRows = ethalonRows;
            // With the defaults, new TableSettings(5) stores 5 EthalonRows, 1 cycle and 0 records.
            NumberOfCycles = numberOfCycles;
            NumberOfRecords = numberOfRecords;

        }

        public int NumberOfCycles
        {
            get
            {
               // Using nameof for both keys keeps the getter and setter on the same key if the
               // property is renamed.
               return Get(nameof(NumberOfCycles));

            }
            set
            {
                Set(value, nameof(NumberOfCycles));
            }
        }

        public int NumberOfRecords
        {
            get
            {
               return Get(nameof(NumberOfRecords));

            }
            set
            {
                Set(value, nameof(NumberOfRecords));
            }
        }

        public int EthalonRows
        {
            get { return Get(nameof(EthalonRows)); }
            set{ Set(value, nameof(EthalonRows));}
        }

    }   
}
