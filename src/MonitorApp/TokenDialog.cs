/*
 * A modal WinForms dialog that asks for a monitor token, filled in with the current one, and
 * returns the trimmed entry through Token once the user confirms. InitializeComponent sets the
 * base form metrics, then InitializeDialog builds the label, text box and two buttons in code and
 * overrides the title and size. Enter runs the OK handler and Escape cancels. That handler is the
 * only place that sets Token and DialogResult.OK.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace MonitorApp
{
    public class TokenDialog : Form
    {
        private TextBox _tokenTextBox;
        private Button _okButton;
        private Button _cancelButton;
        private Label _instructionLabel;
        private IContainer components;

        /// <summary>
        /// Stays null unless OK is pressed with non-blank text. Read it only after ShowDialog has
        /// returned OK.
        /// </summary>
        public string Token { get; private set; }

        public TokenDialog(string currentToken = "")
        {
            InitializeComponent();
            InitializeDialog();

            // A null or empty current token leaves the box blank.
            if (!string.IsNullOrEmpty(currentToken))
            {
                _tokenTextBox.Text = currentToken;
            }
        }

        private void InitializeDialog()
        {
            this.Text = "Configurar Token de Monitor";
            // Runs after InitializeComponent, so this outer size replaces the ClientSize set
            // there.
            this.Size = new Size(600, 250);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;

            // Instruction Label
            _instructionLabel = new Label
            {
                Text = "Ingrese el token de monitor (LANNOVAN_MON_...):",
                Font = new Font("Segoe UI", 12),
                ForeColor = Color.FromArgb(96, 125, 139),
                AutoSize = false,
                Location = new Point(20, 20),
                Size = new Size(560, 30),
                BackColor = Color.White
            };
            this.Controls.Add(_instructionLabel);

            // Token TextBox
            _tokenTextBox = new TextBox
            {
                Font = new Font("Segoe UI", 11),
                Location = new Point(20, 60),
                Size = new Size(560, 35),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(10)
            };
            this.Controls.Add(_tokenTextBox);

            // OK Button
            _okButton = new Button
            {
                Text = "Aceptar",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(33, 150, 243),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(400, 120),
                Size = new Size(85, 35)
            };
            _okButton.FlatAppearance.BorderSize = 0;
            _okButton.Click += OkButton_Click;
            this.Controls.Add(_okButton);

            // Cancel Button
            _cancelButton = new Button
            {
                Text = "Cancelar",
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                ForeColor = Color.FromArgb(96, 125, 139),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(495, 120),
                Size = new Size(85, 35),
                DialogResult = DialogResult.Cancel
            };
            _cancelButton.FlatAppearance.BorderSize = 1;
            _cancelButton.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            this.Controls.Add(_cancelButton);

            // AcceptButton makes Enter run OkButton_Click. Escape, or a click on the Cancel button
            // with its own DialogResult, closes the dialog with Cancel and leaves Token unset.
            this.AcceptButton = _okButton;
            this.CancelButton = _cancelButton;

            _tokenTextBox.Focus();
        }

        /// <summary>
        /// Whitespace-only input trims to empty and is rejected below.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            string token = _tokenTextBox.Text.Trim();

            if (string.IsNullOrEmpty(token))
            {
                MessageBox.Show("Por favor ingrese un token válido.", "Token Requerido",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Resetting to None keeps the form open after the warning, so the user can correct
                // the entry.
                this.DialogResult = DialogResult.None;
                return;
            }

            this.Token = token;
            // OK se fija solo con un token válido: con Mono, un botón con DialogResult cierra el diálogo antes de validar
            this.DialogResult = DialogResult.OK;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Selecting the filled-in text once the window is visible lets typing replace the
            // whole old token.
            _tokenTextBox.SelectAll();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(600, 250);
            this.Name = "TokenDialog";
            this.Text = "Configurar Token de Monitor";
            this.ResumeLayout(false);
        }
    }
}
