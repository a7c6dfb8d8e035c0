/*
 * Draws a borderless 400x60 progress window whose bar and percentage label follow the public
 * percent field, repainted by a 100 ms timer. The constructor publishes the form through the
 * static instance and, at runtime, signals Program.wait on Load, which releases the patching
 * thread.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace Updater
{
    public class MainForm : Form
    {
        /// <summary>
        /// Fraction done, 0 to 1, written by the patching thread and read on each repaint.
        /// </summary>
        public double percent = 0;
        public static MainForm instance;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Timer timer;
        public MainForm()
        {
            instance = this;
            InitializeComponent();
            // Skipped in the designer, where the wait handle does not exist.
            if (LicenseManager.UsageMode == LicenseUsageMode.Runtime)
            {
                Load += (s, ev) =>
                {
                    Program.wait.Set();
                };
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Font f = new Font(FontFamily.GenericSansSerif, 10);
            Graphics g = e.Graphics;
            string s = Math.Round(percent * 100) + "%";
            SizeF m = e.Graphics.MeasureString(s, Font);
            // 378 / 2 is integer 189; subtracting half the text width and adding the 11 px inset
            // centers the label over the inner bar.
            RectangleF r = new RectangleF(378 / 2 - m.Width / 2 + 11, 32, 378, 18);
            g.DrawString("Installing", f, Brushes.White, 10, 10);
            g.FillRectangle(Brushes.White, 10, 30, 380, 20);
            g.FillRectangle(Brushes.Black, 11, 31, (float)(378 * percent), 18);
            // The label is drawn twice under two clips, white over the filled part and black over
            // the empty part, so at 0.25 its first 94 px read white.
            g.SetClip(new Rectangle(11, 31, (int)(378 * percent), 18));
            g.DrawString(s, f, Brushes.White, r);
            g.SetClip(new Rectangle(11 + (int)(378 * percent), 31, (int)(378 * (1 - percent)), 18));
            g.DrawString(s, f, Brushes.Black, r);
            f.Dispose();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            this.timer.Enabled = true;
            this.timer.Interval = 100;
            this.timer.Tick += (s, ev) => Invalidate();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Black;
            this.ClientSize = new Size(400, 60);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Updater";
            this.ResumeLayout(false);
        }
    }
}
