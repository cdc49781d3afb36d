/*
 * Breaks a RichTextBox's plain text into printed pages, drawn in the box's font without its
 * formatting. Each page event measures how many characters fit in the margin box, draws them,
 * moves a shared character offset on, and stamps the header and footer into the top and bottom
 * margins. OnBeginPrint resets the offset and both counters, so the same document can be printed
 * again. The total page count is worked out once, on the first page event, before anything is
 * drawn, because the footer may need it.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace WaveMate
{
    /// <summary>
    /// Prints a RichTextBox's text page by page, with a header and a footer whose tab-separated
    /// parts print left, centre and right, and whose [page] and [pages] are filled in.
    /// </summary>
    public class RichTextBoxDocument : PrintDocument
    {
        private readonly RichTextBox richTextBox;
        private int charFrom;
        private int page;
        private int pages;

        public string Header { get; set; } = string.Empty;
        public string Footer { get; set; } = string.Empty;

        public RichTextBoxDocument(RichTextBox rtb)
        {
            richTextBox = rtb;
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            charFrom = 0;
            page = 0;
            pages = 0;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            string text = richTextBox.Text;
            // Keeping pages == 0 in the loop condition counts one page even for empty text. For
            // example, 5000 characters at 2000 per page advance by 2000, 2000 and 1000, which
            // gives 3 pages.
            if (pages == 0)
            {
                // Counts the pages first, so the footer can name the total.
                for (int from = 0; from < text.Length || pages == 0; pages++)
                    from += FitOnPage(e.Graphics, text.Substring(from), e.MarginBounds);
            }
            page++;
            int count = FitOnPage(e.Graphics, text.Substring(charFrom), e.MarginBounds);
            e.Graphics.DrawString(text.Substring(charFrom, count), richTextBox.Font, Brushes.Black, e.MarginBounds);
            charFrom += count;

            // The header box runs from the page's top edge down to the top margin, and the footer
            // box runs from the bottom margin to the page's bottom edge. Both are as wide as the
            // margin box.
            var top = new Rectangle(e.MarginBounds.Left, 0, e.MarginBounds.Width, e.MarginBounds.Top);
            var bottom = new Rectangle(e.MarginBounds.Left, e.MarginBounds.Bottom, e.MarginBounds.Width, e.PageBounds.Bottom - e.MarginBounds.Bottom);
            DrawParts(e.Graphics, Header, top);
            DrawParts(e.Graphics, Footer, bottom);
            // The offset moves on by the measured count for each page, so printing stops once the
            // offset reaches the end of the text.
            e.HasMorePages = charFrom < text.Length;
        }

        private int FitOnPage(Graphics g, string text, Rectangle bounds)
        {
            int chars, lines;
            g.MeasureString(text, richTextBox.Font, bounds.Size, StringFormat.GenericTypographic, out chars, out lines);
            // Non-empty text always yields at least one character, so a glyph too big for the box
            // still moves the offset and both loops end; empty text yields 0.
            return Math.Max(chars, Math.Min(1, text.Length));
        }

        private void DrawParts(Graphics g, string text, Rectangle rc)
        {
            // Placeholders are filled in before the split, and only the first three tab-separated
            // parts are printed. For example, "A\tB" puts A at the left and B in the centre, and
            // anything after a third tab is dropped.
            string[] parts = text.Replace("[page]", page.ToString()).Replace("[pages]", pages.ToString()).Split('\t');
            StringAlignment[] aligns = { StringAlignment.Near, StringAlignment.Center, StringAlignment.Far };
            for (int i = 0; i < parts.Length && i < aligns.Length; i++)
            {
                var sf = new StringFormat { Alignment = aligns[i], LineAlignment = StringAlignment.Center };
                g.DrawString(parts[i], richTextBox.Font, Brushes.Black, rc, sf);
            }
        }
    }
}
