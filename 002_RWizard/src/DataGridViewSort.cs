/*
 * DataGridView whose column-header click handling, including the built-in sort, reports any
 * exception in a message box instead of propagating it.
 */
using System;
using System.Windows.Forms;

namespace RWizard
{

    public class DataGridViewSort : DataGridView
    {
        protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
        {
            try {
                base.OnColumnHeaderMouseClick(e);
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }

    }

}
