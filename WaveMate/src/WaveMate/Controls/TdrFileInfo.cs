/*
 * Builds its layout in code. A read-only multi-line header box sits on the left, with four label
 * and text-box rows on the right, 25 px apart. Every editable box forwards its TextChanged as
 * TextEdited, with this control as the sender. Label captions come from ChangeLocalization, which
 * the constructor calls and an owner can call again after a language change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WaveMate.Language;

namespace WaveMate.Controls
{
    /// <summary>
    /// One waveform's tab: the decoded header (read-only) and the user's operator, location, tag
    /// and note.
    /// </summary>
    public class TdrFileInfo : UserControl
    {
        public TextBox TxtFileInfo;
        public TextBox TxtOperator;
        public TextBox TxtLocation;
        public TextBox TxtTag;
        public TextBox TxtNote;
        private Label lblOperator;
        private Label lblLocation;
        private Label lblTag;
        private Label lblNote;

        /// <summary>
        /// Raised when the user edits the operator, location, tag or note.
        /// </summary>
        public event EventHandler TextEdited;

        public TdrFileInfo()
        {
            // The header box has a fixed width of 180 and is anchored top, bottom and left, so it
            // grows only vertically.
            TxtFileInfo = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(0, 0), Size = new Size(180, 117), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
            Controls.Add(TxtFileInfo);

            lblOperator = AddLabel(0);
            TxtOperator = AddTextBox(0, 23);
            lblLocation = AddLabel(1);
            TxtLocation = AddTextBox(1, 23);
            lblTag = AddLabel(2);
            TxtTag = AddTextBox(2, 23);
            lblNote = AddLabel(3);
            // The note row is 40 px tall instead of 23. It is made multiline and also anchored to
            // the bottom, so it stretches with the control.
            TxtNote = AddTextBox(3, 40);
            TxtNote.Multiline = true;
            TxtNote.Anchor |= AnchorStyles.Bottom;

            Size = new Size(506, 117);
            ChangeLocalization();
        }

        private Label AddLabel(int row)
        {
            // Each label sits 4 px below its row's text box. For row 2, the label is at y 54 and
            // the box at y 50.
            var label = new Label { Location = new Point(186, 4 + row * 25), Size = new Size(70, 19) };
            Controls.Add(label);
            return label;
        }

        private TextBox AddTextBox(int row, int height)
        {
            // Boxes start at x 258 with a width of 248, which fills the 506-wide control exactly
            // (258 + 248 = 506); the right anchor keeps them stretching.
            var box = new TextBox { Location = new Point(258, row * 25), Size = new Size(248, height), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // TextChanged also fires when code sets Text, so filling the boxes programmatically
            // raises TextEdited as well.
            box.TextChanged += (sender, e) => TextEdited?.Invoke(this, e);
            Controls.Add(box);
            return box;
        }

        public void ChangeLocalization()
        {
            lblOperator.Text = UIStrings.GetString("FrmTdr_LblOperator", "Operator");
            lblLocation.Text = UIStrings.GetString("FrmTdr_LblLocation", "Location");
            lblTag.Text = UIStrings.GetString("FrmTdr_LblTag", "Tag");
            lblNote.Text = UIStrings.GetString("FrmTdr_LblNote", "Note");
        }
    }
}
