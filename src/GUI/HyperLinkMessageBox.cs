/*
 * Builds a fixed dialog entirely in code: a label, the URL as a link label below it and an OK
 * button at the bottom, placed at fixed points while the form sizes itself around them. OK or
 * Enter closes it with DialogResult.OK; the link only opens the address and leaves the dialog
 * open.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace BugReporter.GUI
{
    /// <summary>
    /// A message box whose text is followed by a link; clicking the link opens it in the browser,
    /// and OK closes the box.
    /// </summary>
    public class HyperLinkMessageBox : Form
    {
        private Label m_text;
        private LinkLabel m_link;
        private Button m_ok;

        public HyperLinkMessageBox(string caption, string text, string url)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            m_text = new Label();
            m_text.AutoSize = true;
            m_text.Location = new Point(12, 12);
            m_text.Text = text;

            m_link = new LinkLabel();
            m_link.AutoSize = true;
            m_link.Location = new Point(12, 36);
            // Keeps an '&' in the address, as in query strings, shown as written instead of being
            // taken as an access-key marker and hidden.
            m_link.UseMnemonic = false;
            m_link.Text = url;
            m_link.LinkClicked += new LinkLabelLinkClickedEventHandler(OnLinkClicked);

            m_ok = new Button();
            m_ok.Text = "OK";
            m_ok.Location = new Point(12, 64);
            // With a DialogResult set, clicking the button closes a modal form and ShowDialog
            // returns OK, so no click handler is needed.
            m_ok.DialogResult = DialogResult.OK;

            Controls.Add(m_text);
            Controls.Add(m_link);
            Controls.Add(m_ok);
            // Lets Enter press OK as well.
            AcceptButton = m_ok;
        }

        private void OnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            m_link.LinkVisited = true;
            // The link text itself is the target, so what is shown is exactly what opens.
            Process.Start(m_link.Text);
        }
    }
}
