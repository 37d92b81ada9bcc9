/*
 * Builds the panel's controls from its designer layout; UpdateValues is overridden to do nothing,
 * so refresh calls change nothing here.
 */
using System.Windows.Forms;
using NORRELIXInstrumentPool;

using System.Runtime.Serialization.Formatters.Binary;

namespace DorviDor
{
    public partial class ECInstrumentPanel : LabInstrumentPanel
    {
        public ECInstrumentPanel()
        {
            InitializeComponent();
        }
        public override void UpdateValues()
        {
        }

    }
}
