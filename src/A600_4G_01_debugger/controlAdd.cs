/*
 * Places an existing control on a parent at an offset from a reference control's location,
 * optionally resizing it and setting its text, with one overload per control type. A size argument
 * of 0 keeps the control's current width or height.
 */
namespace A600_4G_01_debugger
{
    using System.Windows.Forms;
    using System.Drawing;

    class controlAdd
    {
        public controlAdd()
        { }
        public void Add(Control ctl, TextBox box, int xofst, int yofst, int sizeX, int sizeY, Control parent)
        {
            box.Parent = parent;
            // The new location is ctl's location plus the offsets, applied in the coordinates of
            // the given parent.
            box.Location = new Point(ctl.Location.X + xofst, ctl.Location.Y + yofst);
            if (sizeX != 0) box.Width = sizeX;
            if (sizeY != 0) box.Height = sizeY;
        }

        public void Add(Control ctl, TextBox box, int xofst, int yofst, int sizeX, int sizeY, string text, Control parent)
        {
            box.Parent = parent;
            box.Location = new Point(ctl.Location.X + xofst, ctl.Location.Y + yofst);
            if (sizeX != 0) box.Width = sizeX;
            if (sizeY != 0) box.Height = sizeY;
            box.Text = text;
        }

        /// <summary>
        /// With autosize true the size arguments are ignored, and only the position and text are
        /// set.
        /// </summary>
        public void Add(Control ctl, Label lab, int xofst, int yofst, int sizeX, int sizeY, string text, bool autosize, Control parent)
        {
            lab.Parent = parent;
            lab.Location = new Point(ctl.Location.X + xofst, ctl.Location.Y + yofst);
            if (!autosize)
            {
                if (sizeX != 0) lab.Width = sizeX;
                if (sizeY != 0) lab.Height = sizeY;
            }
            lab.Text = text;
        }
        public void Add(Control ctl, Button btn, int xofst, int yofst, int sizeX, int sizeY, string text, Control parent)
        {
            btn.Parent = parent;
            btn.Location = new Point(ctl.Location.X + xofst, ctl.Location.Y + yofst);
            if (sizeX != 0) btn.Width = sizeX;
            if (sizeY != 0) btn.Height = sizeY;
            btn.Text = text;
        }
        /// <summary>
        /// Only the width can be set here; the drop-down style and flat style are applied on every
        /// call.
        /// </summary>
        public void Add(Control ctl, ComboBox box, int xofst, int yofst, int sizeX, string text, Control parent, ComboBoxStyle style, FlatStyle flatStyle)
        {
            box.Parent = parent;
            box.Location = new Point(ctl.Location.X + xofst, ctl.Location.Y + yofst);
            if (sizeX != 0) box.Width = sizeX;
            box.Text = text;
            box.DropDownStyle = style;
            box.FlatStyle = flatStyle;
        }
    }
}
