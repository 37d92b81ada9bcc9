/*
 * Empty form that only runs its designer setup when constructed.
 */
using System.Windows.Forms;

namespace DorviDor
{
    public partial class IrCompensationEditor : Form
    {        
        public IrCompensationEditor()
        {
            InitializeComponent();                        
        }
    }
}
