/*
 * Runs a BlinkingTreeView with two tracked nodes and pumps Windows messages so the control's timer
 * can tick. It records the image index shown whenever a node carries the blink colour, then stops
 * blinking and removes one node.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using LibBlinkingTreeView;
using Xunit;

public class BlinkingTreeViewTests
{
    // B1: the control's own timer drives the frames; the test pumps messages until it has ticked.
    [Fact]
    public void TrackedNodesStepThroughFourFramesAndRemoveRestores()
    {
        BlinkingTreeView tree = new BlinkingTreeView { BlinkInterval = 20, BlinkingNodeBackColor = Color.Red };
        TreeNode a = tree.Nodes.Add("a"), b = tree.Nodes.Add("b");
        a.ImageIndex = 7;
        tree.AddBlinkNode(a);
        tree.AddBlinkNode(b);
        tree.StartBlinking();

        var seen = new System.Collections.Generic.HashSet<int>();
        DateTime end = DateTime.Now.AddSeconds(10);
        // A red back colour marks a frame being shown, and both nodes must show the same frame
        // then. The loop ends at four distinct frames or after ten seconds.
        while (seen.Count < 4 && DateTime.Now < end)
        {
            Application.DoEvents();
            if (a.BackColor == Color.Red)
            {
                Assert.Equal(a.ImageIndex, b.ImageIndex);
                seen.Add(a.ImageIndex);
            }
        }
        Assert.Equal(new[] { 0, 1, 2, 3 }, new System.Collections.Generic.SortedSet<int>(seen));

        tree.StopBlinking();
        int frame = b.ImageIndex;
        DateTime stopEnd = DateTime.Now.AddMilliseconds(200);
        while (DateTime.Now < stopEnd) Application.DoEvents();
        Assert.Equal(frame, b.ImageIndex);

        // Removing a node must give back the image index it had before blinking (7) and clear its
        // back colour.
        tree.RemoveBlinkNode(a);
        Assert.Equal(7, a.ImageIndex);
        Assert.Equal(Color.Empty, a.BackColor);
        Assert.Single(tree.BlinkingNodes);
    }
}
