using System;
using System.Windows.Forms;

namespace DorviDor
{
    public partial class ControlLoopEditor : Form
    {
        private ControlLoopSettings _controlLoopSettings;

        public ControlLoopSettings ControlLoopSettings
        {
            get { return _controlLoopSettings; }
            set { _controlLoopSettings = value; }
        }

        /// <summary>
        /// Stores the reference passed in, so edits made through it change the caller's settings
        /// object.
        /// </summary>
        public ControlLoopEditor(  ControlLoopSettings clSetting  )
        {
            InitializeComponent();
            _controlLoopSettings = clSetting;
        }

        private void label5_Click(object sender, EventArgs e)
        {

        }

        private void comboFeedbackType_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void ControlLoopEditor_Load(object sender, EventArgs e)
        {
        }

        private void UpdateControls()
        {
        }

    }
}
