using System.Windows.Forms;

namespace WaveMate.Controls
{
    /// <summary>
    /// The rich text box the report templates are loaded into.
    /// </summary>
    public class RichTextBox5 : RichTextBox
    {
    }
}
