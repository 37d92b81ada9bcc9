/*
 * Fills an ImageList with four solid 16x16 bitmaps (red, orange, green, blue), hands it to a
 * BlinkingTreeView docked in a form, registers three child nodes for blinking, starts the
 * blinking, and runs the form as the application's message loop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LibBlinkingTreeView;

// The short example of part 001: a BlinkingTreeView whose nodes step through four image frames.
static class Program
{
    [STAThread]
    static void Main()
    {
        ImageList frames = new ImageList();
        Color[] colours = { Color.Red, Color.Orange, Color.Green, Color.Blue };
        foreach (Color c in colours)
        {
            Bitmap frame = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(frame))
                g.Clear(c);
            frames.Images.Add(frame);
        }

        BlinkingTreeView tree = new BlinkingTreeView { Dock = DockStyle.Fill, ImageList = frames, BlinkInterval = 250 };
        TreeNode root = tree.Nodes.Add("Project");
        foreach (string name in new[] { "Cyclic voltammetry", "Impedance sweep", "Hold" })
            tree.AddBlinkNode(root.Nodes.Add(name));
        root.Expand();
        tree.StartBlinking();

        Form form = new Form { Text = "BlinkingTreeView example", Width = 320, Height = 240 };
        form.Controls.Add(tree);
        Application.Run(form);
    }
}
