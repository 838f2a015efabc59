/*
 * Catches any exception from the base WndProc. The exception is shown in a message box only when
 * the static Debug flag is set.
 */
using System;
using System.Windows.Forms;

namespace DalteNo.Forms {
    /// <summary>
    ///  - ComboBox 機能を改良する
    /// </summary>
    public class KjComboBox : ComboBox {
        public static bool Debug ;
        public KjComboBox() {
        }
        protected override void WndProc(ref Message m) {
            try {
                base.WndProc (ref m) ;
            }
            catch (Exception e) {
                if (Debug)
                    MessageBox.Show ( e.ToString(), "KjComboBox WndProc") ;
            }
        }
    }
}
