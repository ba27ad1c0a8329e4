/*
 * Shows a dialog that previews fingerprint images sent by a shared scanner. The constructor builds
 * the layout, showing the dialog subscribes to the scanner's capture event, and closing it
 * unsubscribes and disposes the preview image. Each capture arrives as Base64 text and is decoded
 * into a standalone bitmap. That bitmap is handed to the UI thread, where it replaces the previous
 * preview. The _isActive flag, set on show and cleared on closing, drops captures that arrive or
 * finish decoding after the dialog starts closing.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace MonitorApp
{
    public class TestScanDialog : Form
    {
        private PictureBox _previewImage;
        private Label _instructionLabel;
        private FingerprintScanner _scanner;
        /// <summary>
        /// Read both on the event's thread and inside the UI callback, so a capture is discarded if
        /// the dialog closed in between.
        /// </summary>
        private bool _isActive;

        private readonly Color _primaryBlue = Color.FromArgb(33, 150, 243);
        private readonly Color _textGray = Color.FromArgb(96, 125, 139);
        private readonly Color _bgLight = Color.FromArgb(248, 249, 250);

        public TestScanDialog(FingerprintScanner scanner)
        {
            // The scanner is not disposed by this dialog; it only attaches and detaches a handler.
            _scanner = scanner;
            InitializeDialog();
        }

        private void InitializeDialog()
        {
            Text = "Prueba de Escaneo - LorsaRel";
            Size = new Size(400, 500);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;

            // Cargar icono
            try
            {
                // A missing or unreadable icon file leaves the default icon, and the empty catch
                // keeps either case from stopping the dialog.
                string iconPath = Path.Combine(Application.StartupPath, "lannovan_icon.ico");
                if (File.Exists(iconPath))
                {
                    Icon = new Icon(iconPath);
                }
            }
            catch { }

            // Título
            var titleLabel = new Label
            {
                Text = "Prueba de Lector de Huellas",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = _primaryBlue,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(20, 20),
                Size = new Size(360, 35),
                BackColor = Color.Transparent
            };
            Controls.Add(titleLabel);

            // Instrucción
            _instructionLabel = new Label
            {
                Text = "Escanee su huella",
                Font = new Font("Segoe UI", 12, FontStyle.Regular),
                ForeColor = _textGray,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(20, 70),
                Size = new Size(360, 30),
                BackColor = Color.Transparent
            };
            Controls.Add(_instructionLabel);

            // Panel para preview
            var previewPanel = new Panel
            {
                Location = new Point(60, 120),
                Size = new Size(280, 280),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = _bgLight
            };
            Controls.Add(previewPanel);

            // Preview de imagen
            _previewImage = new PictureBox
            {
                Location = new Point(10, 10),
                Size = new Size(260, 260),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Nesting the 260-pixel picture box at offset 10 inside the 280-pixel panel leaves a
            // 10-pixel margin on each side; Zoom scales each capture to fit without distortion.
            previewPanel.Controls.Add(_previewImage);

            // Botón Cerrar
            var closeButton = new Button
            {
                Text = "Cerrar",
                Font = new Font("Segoe UI", 11, FontStyle.Regular),
                ForeColor = Color.White,
                BackColor = _primaryBlue,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(150, 420),
                Size = new Size(100, 35),
                Cursor = Cursors.Hand
            };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Click += (s, e) => Close();
            Controls.Add(closeButton);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Enabling and subscribing only once shown means captures are handled only after the
            // form has the window handle that BeginInvoke requires.
            _isActive = true;

            // Suscribirse al evento del scanner
            _scanner.OnFingerprintCaptured += Scanner_OnFingerprintCaptured;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Clearing the flag before unsubscribing makes a handler already running on another
            // thread discard its result.
            _isActive = false;

            // Desuscribirse del evento del scanner
            _scanner.OnFingerprintCaptured -= Scanner_OnFingerprintCaptured;

            // Liberar recursos
            _previewImage?.Image?.Dispose();

            base.OnFormClosing(e);
        }

        private void Scanner_OnFingerprintCaptured(object sender, FingerprintCapturedEventArgs e)
        {
            // Early return skips decoding entirely for captures arriving outside the shown period.
            if (!_isActive) return;

            try
            {
                // Invalid Base64 or image data throws here and is swallowed by the catch below,
                // leaving the previous preview and instruction text unchanged.
                byte[] imageBytes = Convert.FromBase64String(e.ImageData);
                using (var ms = new MemoryStream(imageBytes))
                {
                    Bitmap bitmap;
                    using (var decoded = new Bitmap(ms))
                    {
                        // Copying into a new Bitmap detaches the image from the memory stream,
                        // which GDI+ otherwise needs kept open for the bitmap's lifetime, so the
                        // copy can outlive both using blocks.
                        bitmap = new Bitmap(decoded);
                    }

                    // Actualizar UI en el thread correcto
                    this.BeginInvoke(new Action(() =>
                    {
                        if (_isActive)
                        {
                            // The old image is disposed before replacement so repeated captures do
                            // not accumulate undisposed bitmaps.
                            _previewImage.Image?.Dispose();
                            _previewImage.Image = bitmap;
                            _instructionLabel.Text = "Huella capturada";
                        }
                        else
                        {
                            // If the dialog closed while this callback was queued, the bitmap was
                            // never shown and would otherwise stay undisposed.
                            bitmap.Dispose();
                        }
                    }));
                }
            }
            catch
            {
                // Silenciar errores de escaneo
            }
        }
    }
}
