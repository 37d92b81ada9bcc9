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
            UpdateControls();
        }

        /// <summary>
        /// Shows the settings: the feedback types and bandwidths are the converters' lists, in the
        /// order of the stored values. A feedback type past the list (calibrate) selects none.
        /// </summary>
        private void UpdateControls()
        {
            comboFeedbackType.Items.Clear();
            comboFeedbackType.Items.AddRange(ControlLoopSettings.FeedbackTypeConverter.getTables());
            comboBandwidth.Items.Clear();
            comboBandwidth.Items.AddRange(ControlLoopSettings.ControlLoopBandwidthConverter.getTables());
            int feedback = (int)_controlLoopSettings.feedbacktype;
            comboFeedbackType.SelectedIndex = feedback < comboFeedbackType.Items.Count ? feedback : -1;
            comboBandwidth.SelectedIndex = _controlLoopSettings.controlLoopBandwidth;
            checkBoxComplianceLimit.Checked = _controlLoopSettings.ComplianceLimit;
            ComplianceNum.Value = _controlLoopSettings.ComplianceSetting;
            checkBoxBiasRejection.Checked = _controlLoopSettings.BiasRejection;
            checkBoxExternalInputMode.Checked = _controlLoopSettings.ExternalInputMode != (int)ControlLoopSettings.ExternalInputValue.Disabled;
        }

        /// <summary>
        /// Writes the controls back through the settings' setters, each of which sends its command.
        /// The check box enables the external input as "Write to scan" unless a mode is already on.
        /// </summary>
        private void btOK_Click(object sender, EventArgs e)
        {
            if (comboFeedbackType.SelectedIndex >= 0)
                _controlLoopSettings.feedbacktype = (eFeedbackType)comboFeedbackType.SelectedIndex;
            if (comboBandwidth.SelectedIndex >= 0)
                _controlLoopSettings.controlLoopBandwidth = comboBandwidth.SelectedIndex;
            _controlLoopSettings.ComplianceLimit = checkBoxComplianceLimit.Checked;
            _controlLoopSettings.ComplianceSetting = (int)ComplianceNum.Value;
            _controlLoopSettings.BiasRejection = checkBoxBiasRejection.Checked;
            _controlLoopSettings.ExternalInputMode = checkBoxExternalInputMode.Checked
                ? Math.Max(_controlLoopSettings.ExternalInputMode, (int)ControlLoopSettings.ExternalInputValue.AddToScan)
                : (int)ControlLoopSettings.ExternalInputValue.Disabled;
        }

    }
}
