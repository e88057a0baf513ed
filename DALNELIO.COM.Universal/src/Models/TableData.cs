/*
 * Carries a list of string items plus a second value that starts as "4".
 */
using System.Collections.Generic;

namespace DALNELIO.COM.Universal.Models {
    public class TableData {

        public List<string> Items { get; set; } = new List<string>();
        public string Item2 { get; set; } = "4";
    }
}
