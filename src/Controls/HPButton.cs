/*
 * Draws a flat button with rounded top-right and bottom-left corners in a blue, red or white link
 * look. The setters, the mouse enter and leave events and EnabledChanged all funnel into
 * SetNormalColor, SetLinkColor or the hover colour. These set the font, back colour and cursor and
 * then invalidate, and OnPaint draws the whole button itself from BackColor, Text and Font.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolutionsFrameworkService.ELRITRA.Controls
{
    public class HPButton : Button
    {
        Color hpBlueNormal = ColorTranslator.FromHtml("#0096D6");
        Color hpBlueHiLite = ColorTranslator.FromHtml("#006699");
        Color hpRedNormal = ColorTranslator.FromHtml("#FFD7410B");
        Color hpRedHiLite = ColorTranslator.FromHtml("#C1401A");
        Color linkColor = ColorTranslator.FromHtml("#007DBA");
        Font normalFont = new Font(new FontFamily("HP Simplified"), 9.75F, System.Drawing.FontStyle.Bold);
        Font linkFont = new Font(new FontFamily("HP Simplified"), 9.75F, System.Drawing.FontStyle.Regular);

        private bool _IsRedButton = false;
        /// <summary>
        /// Setting the colour keeps a link button in link style. Otherwise it repaints with the red
        /// or blue normal colour.
        /// </summary>
        public bool IsRedButton
        {
            get { return this._IsRedButton; }
            set
            {
                this._IsRedButton = value;
                if(_IsLinkButton)
                    SetLinkColor();
                else
                    SetNormalColor();
            }
        }
        private bool _IsLinkButton = false;
        public bool IsLinkButton
        {
            get { return this._IsLinkButton; }
            set
            {
                this._IsLinkButton = value;
                if (value)
                    SetLinkColor();
                else
                    SetNormalColor();
            }
        }

        private void SetLinkColor()
        {
            this.Font = linkFont;
            this.BackColor = Color.White;
            this.Cursor = Cursors.Hand;
            Invalidate();
        }

        public HPButton() : base()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.MouseEnter += new System.EventHandler(this.HPButton_MouseEnter);
            this.MouseLeave += new System.EventHandler(this.HPButton_MouseLeave);
            this.EnabledChanged += new System.EventHandler(this.HPButton_EnabledChanged);

            SetNormalColor();
            this.Font = normalFont;
        }

        void HPButton_EnabledChanged(object sender, EventArgs e)
        {
            if (IsLinkButton)
                SetLinkColor();
            else
                SetNormalColor();
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            this.SuspendLayout();
            Graphics g = pe.Graphics;
            DrawButton(g);
            this.ResumeLayout();
        }

        private void DrawButton(Graphics g)
        {
            // The corner size comes from the height: a 30-pixel button gets 6. The two offset
            // rectangles then leave 6-pixel notches at top-right and bottom-left, which 12-pixel
            // circles fill with rounded corners.
            int diameter = this.Height / 5;
            // The white background shows outside the shape, including the corners the rectangles
            // leave uncovered.
            g.Clear(Color.White);
            SolidBrush aBrush = new SolidBrush(this.BackColor);
            g.FillRectangle(aBrush, 0, 0, this.Width - diameter, this.Height - diameter);
            g.FillRectangle(aBrush, diameter, diameter, this.Width - diameter, this.Height - diameter);

            g.SmoothingMode = SmoothingMode.AntiAlias;

            g.FillEllipse(aBrush, this.Width - diameter * 2, 0, diameter * 2, diameter * 2); //topright
            g.FillEllipse(aBrush, 0, this.Height - diameter * 2, diameter * 2, diameter * 2); //bottomleft
            
            // Link buttons draw text in the link colour on white, and others draw white text on
            // the coloured back.
            SolidBrush textBrush = IsLinkButton ? new SolidBrush(linkColor) : new SolidBrush(Color.White);

            SizeF sz = g.MeasureString(this.Text, this.Font);
            // Centres the text by measuring it with the current font.
            g.DrawString(this.Text, this.Font, textBrush, (this.Width / 2) - (sz.Width / 2), (this.Height / 2) - (sz.Height / 2));
            aBrush.Dispose();
            textBrush.Dispose();
        }

        private void HPButton_MouseEnter(object sender, EventArgs e)
        {
            // Hover changes the colour only on enabled buttons, and link buttons stay white.
            if (this.Enabled)
            {
                if (IsLinkButton)
                    this.BackColor = Color.White;
                else
                    this.BackColor = _IsRedButton ? hpRedHiLite : hpBlueHiLite;
                Invalidate();
            }
        }

        private void SetNormalColor()
        {
            _IsLinkButton = false;

            this.Font = normalFont;
            // Disabled buttons turn gray with the default cursor. EnabledChanged calls back here
            // so the look follows the state.
            if (this.Enabled)
            {
                this.BackColor = IsRedButton ? hpRedNormal : hpBlueNormal;
                Cursor = Cursors.Hand;
            }
            else
            {
                this.BackColor = Color.Gray;
                Cursor = Cursors.Default;
            }

            Invalidate();
        }

        /// <summary>
        /// Leaving restores the normal or link look, undoing the hover colour.
        /// </summary>
        private void HPButton_MouseLeave(object sender, EventArgs e)
        {
            if (IsLinkButton)
                SetLinkColor();
            else
                SetNormalColor();
        }
    }
}
