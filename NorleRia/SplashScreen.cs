/*
 * Shows a busy overlay on a form until told to stop. Show disables the form and adds a panel on
 * the UI thread, then starts a background thread that draws the message once and animates an arc
 * on the panel. Close interrupts that thread; the resulting exception ends the loop and triggers
 * RemoveSplash. Show must run before Close, because Close reads the thread Show creates.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace NorleRia
{
    public class SplashScreen
    {
        private readonly Form _parentForm;
        private Panel _splashPanel;
        private readonly string _displayText;
        private readonly int _radius;
        private readonly int _padding;
        private Color _splashColor;
        private Thread _splashThread;

        public SplashScreen(Form parentForm, string displayText, Color splashColor)
        {
            _parentForm = parentForm;
            _displayText = displayText;
            _splashColor = splashColor;
            // Arc radius is a twelfth of the form width; a 600 px form gives 50, so a 100 px arc
            // box.
            _radius = _parentForm.Width / 12;
            _padding = 20;
        }

        public void Show()
        {
            AddSplashPanelToParentForm();
            _splashThread = new Thread(SplashThreadStart);
            _splashThread.Start();
        }

        public void Close()
        {
            if (_splashThread.IsAlive)
            {
                // Interrupting wakes the thread's Thread.Sleep with a ThreadInterruptedException.
                // If the thread has already ended, nothing happens.
                _splashThread.Interrupt();
            }
        }

        private void SplashThreadStart()
        {
            try
            {
                // The graphics and pens are disposed when the interrupt leaves this block.
                using var graphics = _splashPanel.CreateGraphics();
                int arch = 90;
                int arcw = 60;
                using Pen arcPen = new Pen(_splashColor);
                using Pen erasePen = new Pen(_splashPanel.BackColor);
                arcPen.Width = 10;
                erasePen.Width = 10;
                // The measured size starts at the panel size, so the loop always shrinks the font
                // at least once. It starts at the panel width in points and drops one point at a
                // time until the text fits inside the padding on both sides.
                SizeF stringSize = new SizeF(_splashPanel.Width, _splashPanel.Height);
                Font tempFont = new Font(_parentForm.Font.FontFamily, _splashPanel.Width);
                while (stringSize.Width > _splashPanel.Width - (_padding * 2))
                {
                    // The font being replaced is disposed at the end of each pass.
                    using Font previousFont = tempFont;
                    tempFont = new Font(tempFont.FontFamily, tempFont.Size - 1);
                    stringSize = graphics.MeasureString(_displayText, tempFont);
                }

                // The text is centred using the regular-style measurement but drawn in bold.
                using Font boldFont = new Font(tempFont, FontStyle.Bold);
                tempFont.Dispose();
                graphics.DrawString(_displayText, boldFont, Brushes.Black, new PointF(_splashPanel.Width / 2 - stringSize.Width / 2,
                      _splashPanel.Height / 2 - stringSize.Height / 2));

                while (true)
                {
                    // Each frame draws a 60° coloured arc starting at arch, then paints the
                    // remaining 300° in the background colour to erase the previous frame. At arch
                    // 100, 100–160 is coloured.
                    graphics.DrawArc(arcPen, new Rectangle(_padding / 2, _padding / 2, _radius * 2, _radius * 2), arch, arcw);
                    graphics.DrawArc(erasePen, new Rectangle(_padding / 2, _padding / 2, _radius * 2, _radius * 2), arch + arcw, 360 - arcw);
                    Thread.Sleep(5);
                    arch++;
                    if (arch >= 360) { arch = 0; }
                }
            }
            catch (Exception)
            {
                // Any exception, including the interrupt from Close, ends the animation and
                // removes the overlay.
                RemoveSplash();
            }
        }

        private void AddSplashPanelToParentForm()
        {
            // Callable from any thread; it re-runs itself on the UI thread.
            if (_parentForm.InvokeRequired)
            {
                _parentForm.Invoke(new MethodInvoker(AddSplashPanelToParentForm));
                return;
            }
            _parentForm.Enabled = false;
            _splashPanel = new Panel();
            _parentForm.SuspendLayout();
            _splashPanel.BackColor = _parentForm.BackColor;
            _parentForm.Controls.Add(_splashPanel);
            _splashPanel.Dock = DockStyle.Fill;
            _splashPanel.Visible = true;
            _splashPanel.Width = _radius * 2 + _padding;
            _splashPanel.Height = _radius * 2 + _padding;
            _splashPanel.Location = new Point((_parentForm.Width / 2) - _radius, _parentForm.Height / 2 - _radius);
            // Sending every control back and then raising the panel leaves the panel on top.
            foreach (Control c in _parentForm.Controls)
                c.SendToBack();

            _splashPanel.BringToFront();
        }

        private void RemoveSplash()
        {
            if (_parentForm.InvokeRequired)
            {
                _parentForm.Invoke(new MethodInvoker(RemoveSplash));
                return;
            }
            _parentForm.Controls.Remove(_splashPanel);
            _splashPanel.Dispose();
            // This pairs with the SuspendLayout call made when the panel was added.
            _parentForm.ResumeLayout();
            _parentForm.Enabled = true;
            _parentForm.Refresh();
        }
    }
}
