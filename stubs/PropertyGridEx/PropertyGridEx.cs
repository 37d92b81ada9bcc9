// Stand-in for PropertyGridEx, a property-grid control library that no package registry serves: a PropertyGrid whose description pane and tool strip callers can reach.
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PropertyGridEx
{
    /// <summary>
    /// A PropertyGrid with its own description pane at the bottom: a title label with the selected
    /// property's name, a description label with its description, and an optional image.
    /// </summary>
    public class PropertyGridEx : PropertyGrid
    {
        private readonly Panel _docComment = new Panel();
        private readonly PictureBox _docImage = new PictureBox();

        public PropertyGridEx()
        {
            HelpVisible = false;
            DocCommentTitle = new Label { Dock = DockStyle.Top, Font = new Font(Font, FontStyle.Bold) };
            DocCommentDescription = new Label { Dock = DockStyle.Fill };
            _docImage.Dock = DockStyle.Left;
            _docImage.SizeMode = PictureBoxSizeMode.Zoom;
            _docImage.Visible = false;
            _docComment.Dock = DockStyle.Bottom;
            _docComment.Height = 58;
            _docComment.Controls.Add(DocCommentDescription);
            _docComment.Controls.Add(DocCommentTitle);
            _docComment.Controls.Add(_docImage);
            Controls.Add(_docComment);
        }

        public Label DocCommentTitle { get; private set; }

        public Label DocCommentDescription { get; private set; }

        /// <summary>Shown at the left of the description pane; null hides it.</summary>
        public Image DocCommentImage
        {
            set { _docImage.Image = value; _docImage.Visible = value != null; }
        }

        /// <summary>
        /// Whether the grid is meant to show a custom property set. This stand-in holds no custom
        /// set, so the grid always shows SelectedObject.
        /// </summary>
        public bool ShowCustomPropertiesSet { get; set; }

        /// <summary>The grid's own tool strip (sort and view buttons).</summary>
        public ToolStrip ToolStrip
        {
            get { return Controls.OfType<ToolStrip>().FirstOrDefault(); }
        }

        protected override void OnSelectedGridItemChanged(SelectedGridItemChangedEventArgs e)
        {
            base.OnSelectedGridItemChanged(e);
            ShowDocComment(e.NewSelection);
        }

        protected override void OnSelectedObjectsChanged(System.EventArgs e)
        {
            base.OnSelectedObjectsChanged(e);
            ShowDocComment(SelectedGridItem);
        }

        private void ShowDocComment(GridItem item)
        {
            DocCommentTitle.Text = item == null ? "" : item.Label;
            DocCommentDescription.Text = item == null || item.PropertyDescriptor == null ? "" : item.PropertyDescriptor.Description;
        }
    }
}
