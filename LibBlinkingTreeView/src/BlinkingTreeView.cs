/*
 * Animates chosen tree nodes by cycling each one through four image-list frames on a Windows Forms
 * timer. AddBlinkNode records a node's back color and image index. Each tick paints every tracked
 * node with the blink color and the frame picked by a shared counter, so all blinking nodes show
 * the same frame. RemoveBlinkNode puts the recorded values back, while stopping or clearing leaves
 * nodes as last drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LibBlinkingTreeView
{
// Usage:
// - Create a BlinkingTreeView
// - Set image indexes
// - Set the BlinkingNodeBackColor
// - Set BlinkInterval
// - Add blinking nodes.
// - Start when done with setup.


    public class BlinkingTreeView : TreeView
    {
        // Zero based image indexes,
        // four frames.
        int _Image1 = 0;
        int _Image2 = 1;
        int _Image3 = 2;
        int _Image4 = 3;

        public int Image1 { get { return _Image1; } set { _Image1 = value; } }
        public int Image2 { get { return _Image2; } set { _Image2 = value; } }
        public int Image3 { get { return _Image3; } set { _Image3 = value; } }
        public int Image4 { get { return _Image4; } set { _Image4 = value; } }

        /// <summary>
        /// Shared frame counter, advanced once per tick after all nodes are painted; for example, a
        /// counter of 5 gives 5 % 4 = 1, which selects Image2.
        /// </summary>
        int _blinkIndex;

        Color _BlinkingNodeBackColor = Color.YellowGreen;
        public Color BlinkingNodeBackColor { get { return _BlinkingNodeBackColor; } set { _BlinkingNodeBackColor = value; } }

        Timer blinkTimer = new Timer();
        List<BlinkingTreeNode> blinkingNodes = new List<BlinkingTreeNode>();

        public BlinkingTreeView()
        {
            blinkTimer.Interval = 1000;
            // A Forms timer raises Tick on the UI thread, so the handler sets node properties
            // directly.
            blinkTimer.Tick += new EventHandler(blinkTimer_Tick);
        }

        private void blinkTimer_Tick(object sender, EventArgs e)
        {   
            foreach (BlinkingTreeNode blinkingNode in blinkingNodes)
            {
                TreeNode tn = blinkingNode.node;

                // The back color is set on every tick rather than toggled; only the image changes
                // from tick to tick.
                tn.BackColor = BlinkingNodeBackColor;

                if (_blinkIndex % 4 == 0)
                {
                    tn.ImageIndex = Image1;
                    tn.SelectedImageIndex = Image1;
                }
                else if (_blinkIndex % 4 == 1)
                {
                    tn.ImageIndex = Image2;
                    tn.SelectedImageIndex = Image2;
                }
                else if (_blinkIndex % 4 == 2)
                {
                    tn.ImageIndex = Image3;
                    tn.SelectedImageIndex = Image3;
                }
                else if (_blinkIndex % 4 == 3)
                {
                    tn.ImageIndex = Image4;
                    tn.SelectedImageIndex = Image4;
                }
            }

            _blinkIndex++;
        }

        /// <summary>
        /// Records the node's current values so they can be restored later; adding the same node
        /// twice creates two entries.
        /// </summary>
        public void AddBlinkNode(TreeNode n)
        {
            BlinkingTreeNode blinkingNode = new BlinkingTreeNode();
            blinkingNode.node = n;
            blinkingNode.origBackColor = n.BackColor;
            blinkingNode.origImageIndex = n.ImageIndex;

            blinkingNodes.Add(blinkingNode);
        }

        public void RemoveBlinkNode(TreeNode tn)
        {
            BlinkingTreeNode match = null;
            foreach (BlinkingTreeNode blinkingNode in blinkingNodes)
            {
                // No break, so the last matching entry wins; only that one entry is removed and
                // restored.
                if (blinkingNode.node == tn)
                {
                    match = blinkingNode;
                }
            }

            if (match != null)
            {
                // Both indexes are restored from the single recorded ImageIndex.
                tn.SelectedImageIndex = match.origImageIndex;
                tn.ImageIndex = match.origImageIndex;
                tn.BackColor = match.origBackColor;

                blinkingNodes.Remove(match);
            }
        }

        /// <summary>
        /// Stops tracking without restoring, so nodes keep their last frame and the blink color.
        /// </summary>
        public void ClearBlinkNodes()
        {
            blinkingNodes.Clear();
        }

        /// <summary>
        /// Returns the live list, so a caller's changes affect which nodes the next tick paints.
        /// </summary>
        public List<BlinkingTreeNode> BlinkingNodes { get { return blinkingNodes; } }

        public int BlinkInterval { get { return blinkTimer.Interval; } set { blinkTimer.Interval = value; } }

        public void StartBlinking()
        {
            // Each restart begins at Image1.
            _blinkIndex = 0;
            blinkTimer.Enabled = true;
        }

        public void StopBlinking()
        {
            // Nodes stay drawn with whatever frame was last applied.
            blinkTimer.Enabled = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                blinkTimer.Dispose();
            base.Dispose(disposing);
        }
    
        public class BlinkingTreeNode
        {
            public TreeNode node;
            public int origImageIndex;
            public Color origBackColor;
        }
    }
}
