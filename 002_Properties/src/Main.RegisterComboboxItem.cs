/*
 * Wraps one option of a combobox register from the JSON register list: the grid shows its "Text"
 * entry, and Value parses its "Value" entry as an unsigned 16-bit number.
 */
using System;
using System.Collections;

namespace ET1120 {
    partial class Main {
        private class RegisterComboboxItem {
            private Hashtable m_value;
            
            public RegisterComboboxItem(Hashtable ht) {
                m_value = ht;
            }
            public UInt16 Value {
                get {
                    return UInt16.Parse(m_value["Value"].ToString());
                }
            }
            public override String ToString() {
                return m_value["Text"].ToString();
            }
        }
    }
}
