/*
 * Draws a horizontal progress bar with a centred label that changes colour where the bar's edge
 * passes under it. Minimum, Maximum and Value keep min <= val <= max whenever any of them is set.
 * Each setter invalidates the control, and OnPaint redraws everything from the current fields.
 * Painting fills a grey background, fills the coloured bar, and then draws the label twice, each
 * time clipped to a different region.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolutionsFrameworkService.ELRITRA.Controls
{
    public class HPProgressBar : UserControl
    {
        private int max = 100;
        private System.Drawing.Color BarColor = System.Drawing.ColorTranslator.FromHtml("#0096D6");
        System.Drawing.Font hpFont = new System.Drawing.Font("HP Simplified",11f,System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic);
        private int min;
        private int val;
        private string text;

        /// <summary>
        /// Any resize repaints the whole control, because the bar width is a fraction of the client
        /// width.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            Invalidate();		
        }

        public int Minimum
        {
            get { return min; }
            // Negative values are stored as 0. If the new minimum is above the current maximum,
            // the maximum is raised to match, so the range never inverts.
            set
            {
                if(value < 0)
                    min = 0;
                else
                    min = value;
                
                if(value > max){
                    max = value;
                }
                
                if(val < min)
                    val = min;

                Invalidate();
            }
        }

        public int Maximum
        {
            get { return max; }
            // Lowering Maximum below Minimum drags Minimum down to the same value. The current
            // Value is then clamped to the new upper bound.
            set
            {
                if(value < min)
                    min = value;
                
                max = value;
                
                if(val > max)
                    val = max;
                
                Invalidate();
            }
        }

        public int Value
        {
            get { return val; }
            // Out-of-range values are clamped rather than rejected. For example, with a range of 0
            // to 100, setting 150 stores 100 and setting -5 stores 0.
            set
            {
                if(value < min) {
                    val = min;
                } else if(value > max) {
                    val = max;
                } else {
                    val = value;
                }

                //Update the bar when val has changed
                Invalidate(ClientRectangle);
            }
        }

        public string Text
        {
            get {
                return text;
            }
            set {
                text = value;
                Invalidate(ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            SolidBrush b = new SolidBrush(BarColor);
            // The filled fraction is measured from Minimum. For example, with min 0, max 200 and
            // val 50 on a 100-pixel-wide control, percent is 0.25 and the bar is 25 pixels wide.
            float percent = (float)(val-min) / (float)(max-min);
            Rectangle rect = this.ClientRectangle;
            rect.Width = (int)(rect.Width * percent);

            Rectangle rect1 = new Rectangle(0, 0, this.Width - 1, this.Height - 1);
            g.FillRectangle(Brushes.Gainsboro, rect1);
            g.DrawRectangle(Pens.LightGray, rect1);
            g.FillRectangle(b, rect);

            // The default label is the raw Value followed by "%", so it reads as a true percentage
            // only when the range is 0 to 100. A non-empty Text replaces it entirely.
            string text = val.ToString();
            text = text + "%";
            if (!string.IsNullOrEmpty(Text)) {
                text = Text;
            }
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The same fill width is worked out again as a float rectangle so it can build clip
            // regions. The region outside it is the control minus the filled part.
            RectangleF progressRectangle = this.ClientRectangle;
            progressRectangle.Width=Convert.ToSingle(
                 (progressRectangle.Width * (this.Value - this.Minimum) / (this.Maximum - this.Minimum)));
            System.Drawing.Region progressRegion = new System.Drawing.Region(progressRectangle);
            System.Drawing.Region controlRegion = new System.Drawing.Region(this.ClientRectangle);
            controlRegion.Exclude(progressRegion);

            // The first pass draws white text clipped to the filled part, so the text shows over
            // the bar.
            g.Clip = progressRegion;

            SizeF textSize = g.MeasureString(text, hpFont);
            g.DrawString(text, hpFont, System.Drawing.Brushes.White,  (this.Width / 2 ) - (textSize.Width / 2), 4);// Set the position of the text

            // The second pass draws the same text at the same spot in the bar colour, clipped to
            // the unfilled part, so the label stays readable on either side of the bar's edge.
            g.Clip = controlRegion;

            g.DrawString(text, hpFont, b,  (this.Width / 2 ) - (textSize.Width / 2) , 4);// Set the position of the text

            progressRegion.Dispose();
            controlRegion.Dispose();

            b.Dispose();
            g.Dispose();
        }
    }
}
