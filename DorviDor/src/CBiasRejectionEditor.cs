/*
 * Dialog that lets a user edit a CBiasRejectionSettings object in a property grid; the grid is
 * bound to the instance passed to the constructor, so edits change that object directly.
 */
using System;
using System.Windows.Forms;

namespace DorviDor
{
    public partial class CBiasRejectionEditor : Form
	{
        private CBiasRejectionSettings _biasRejection;

        /// <summary>
        /// Setting this after the form has loaded does not change what the grid shows, because the
        /// grid is bound only in the Load handler.
        /// </summary>
        public CBiasRejectionSettings BiasRejection
        {
            get
            {
                return _biasRejection;
            }
            set
            {
                _biasRejection = value;
            }
        }
        public CBiasRejectionEditor(CBiasRejectionSettings biasRejection)
		{
			InitializeComponent();

            _biasRejection = biasRejection;
        }
        private void CBiasRejectionEditor_Load(object sender, EventArgs e)
        {
            propertyGridEx1.SelectedObject = _biasRejection;
        }
    }
}
