using System;
using System.Drawing;
using System.Windows.Forms;

using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;

namespace RequestGenerator
{
    /// <summary>
    /// Asks for the token's user PIN and logs the given session in with it. The dialog closes with
    /// OK only once the token has taken the PIN, so the caller goes on in that session without
    /// logging in again; a refused PIN is told and the dialog stays open.
    /// </summary>
    class InteropPinForm : Form
    {
        private readonly Session _session;
        private readonly TextBox _pinBox;

        public string Pin { get; private set; }

        public InteropPinForm(Session session, string provider, string tokenLabel)
        {
            _session = session;
            Pin = "";

            Text = "E-IXSABEX DRAVONIA PIN";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(360, 150);

            Label providerLabel = new Label() { Text = provider, Location = new Point(12, 12), AutoSize = true };
            Label tokenLabelLabel = new Label() { Text = "Token: " + (tokenLabel ?? "").Trim(), Location = new Point(12, 36), AutoSize = true };
            Label pinLabel = new Label() { Text = "PIN:", Location = new Point(12, 68), AutoSize = true };
            _pinBox = new TextBox() { Location = new Point(60, 64), Width = 288, UseSystemPasswordChar = true };
            Button okButton = new Button() { Text = "OK", Location = new Point(192, 110), Width = 75 };
            Button cancelButton = new Button() { Text = "Cancel", Location = new Point(273, 110), Width = 75, DialogResult = DialogResult.Cancel };
            okButton.Click += OkButton_Click;

            Controls.AddRange(new Control[] { providerLabel, tokenLabelLabel, pinLabel, _pinBox, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            try
            {
                _session.Login(CKU.CKU_USER, _pinBox.Text);
            }
            catch (Pkcs11Exception ex)
            {
                if (ex.RV != CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                    Log.AddError("InteropPinForm", "Incorrect PIN", ex.Message);
                    MessageBox.Show(this, "PIN düzgün deyil. (Incorrect PIN)");
                    _pinBox.Clear();
                    _pinBox.Focus();
                    return;
                }
            }

            Pin = _pinBox.Text;
            DialogResult = DialogResult.OK;
        }
    }
}
