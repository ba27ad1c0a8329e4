/*
 * Runs a full-screen fingerprint check-in kiosk. Each capture from the scanner is first broadcast
 * to WebSocket clients. When check-ins are enabled, it is then sent to the backend, and the answer
 * is shown as a name, a colour, an optional member photo and a sound. The screen returns to the
 * scan prompt five seconds after each request ends. Three System.Timers timers drive the icon
 * pulse, the spinner and the device-status icon on pool threads, and every UI change is marshalled
 * through Invoke or BeginInvoke. A saved token must exist before the scanner, backend client and
 * timers are created, and the device itself is opened on a background task once the form loads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Timer = System.Timers.Timer;

namespace MonitorApp
{
    /// <summary>
    /// Owns the scanner, backend, WebSocket and updater objects together with every visible
    /// control. Screen state lives in plain fields that are read by pool-thread timers and written
    /// on the UI thread.
    /// </summary>
    public class MainForm : Form
    {
        // MCI used to play sound effects
        [DllImport("winmm.dll", EntryPoint = "mciSendString")]
        private static extern int mciSendString(string command, string buffer, int bufferSize, IntPtr hwndCallback);

        /// <summary>
        /// The scanner, backend, WebSocket and updater objects are all created in InitializeScanner
        /// and released in OnFormClosing. Pressing F5 to save settings disposes _backendClient and
        /// replaces it.
        /// </summary>
        private FingerprintScanner _scanner;
        private BackendClient _backendClient;
        private WebSocketService _webSocketService;
        private AutoUpdater _autoUpdater;

        /// <summary>
        /// In the normal flow _statusLabel stays hidden; it is shown only when the device fails to
        /// start or a backend call throws. _instructionLabel carries the large state word under the
        /// icon.
        /// </summary>
        private Label _statusLabel;
        private Label _instructionLabel;
        private Label _resultLabel;
        private Label _reasonLabel;
        private Label _identifyingLabel;
        private Panel _resultPanel;
        /// <summary>
        /// Shown only while a backend request is pending. It overlays the icon area with the
        /// spinner and the "Identificando..." text.
        /// </summary>
        private Panel _loadingPanel;
        private Panel _centerPanel;
        private TableLayoutPanel _centerLayout;
        private Panel _iconPanel;
        private PictureBox _memberImage;
        /// <summary>
        /// This is the photo that MemberFrame_Paint draws. The capture handler and both image
        /// loaders swap or dispose it on the UI thread, and painting skips the frame whenever it is
        /// null.
        /// </summary>
        private Image _memberBitmap;
        private Panel _memberFrame;
        private Panel _warningPanel;
        /// <summary>
        /// True while a capture is being sent to the backend. Further captures in that window are
        /// dropped, and the pulse timer stops changing the icon scale.
        /// </summary>
        private bool _isProcessing = false;
        private Timer _pulseTimer;
        private Timer _spinnerTimer;
        private Timer _deviceCheckTimer;
        /// <summary>
        /// Token for the pending five-second return to the scan prompt. The next check-in capture
        /// cancels it before starting its own request.
        /// </summary>
        private CancellationTokenSource _resetCts;
        private System.ComponentModel.IContainer components;
        
        // Animation state
        private float _pulseScale = 1.0f;
        /// <summary>
        /// The icon scale bounces between 0.95 and 1.07, and this flag tells which way it is
        /// moving. The pulse timer writes these fields, and the reset code puts them back to 1.0
        /// and growing.
        /// </summary>
        private bool _pulseGrowing = true;
        private float _pulseBrightness = 1.0f;
        /// <summary>
        /// Start angle in degrees of the spinner arc. The spinner timer advances it and wraps it
        /// back to 0.
        /// </summary>
        private float _spinnerAngle = 0f;
        /// <summary>
        /// Moves between 0.85 and 1.0 while the member frame is visible. It scales both the border
        /// alpha and the photo opacity.
        /// </summary>
        private float _memberPulse = 1.0f;
        private bool _memberPulseGrowing = true;

        // Brand colors (unified across all screens)
        private readonly Color _primaryBlue = Color.FromArgb(33, 150, 243);
        private readonly Color _primaryBlueLight = Color.FromArgb(66, 165, 245);
        private readonly Color _primaryBlueDark = Color.FromArgb(25, 118, 210);
        private readonly Color _successGreen = Color.FromArgb(76, 175, 80);
        private readonly Color _errorRed = Color.FromArgb(244, 67, 54);
        private readonly Color _textGray = Color.FromArgb(96, 125, 139);
        private readonly Color _bgLight = Color.FromArgb(248, 249, 250);
        private readonly Color _bgWhite = Color.White;
        /// <summary>
        /// Set to green or red by DisplayResult just before the frame is shown. Its starting value
        /// is Transparent, not Empty, so the green fallback in MemberFrame_Paint applies only if
        /// the field is explicitly set to Color.Empty.
        /// </summary>
        private Color _memberFrameBorderColor = Color.Transparent;
        /// <summary>
        /// These stay null when the icon file is missing, and IconPanel_Paint then draws nothing.
        /// The red copy is built once from the blue one, at load time.
        /// </summary>
        private Image _blueFingerprintIcon;
        private Image _redFingerprintIcon;
        /// <summary>
        /// Only the "not recognized" result sets this flag. That tells IconPanel_Paint to draw the
        /// red copy instead of the blue one.
        /// </summary>
        private bool _isRedIcon = false;
        private bool _devMode = false;
        private string _successSoundPath;
        private string _deniedSoundPath;
        /// <summary>
        /// This counter is static and is advanced with Interlocked, so each playback gets its own
        /// MCI alias, such as sound1 or sound2, even when two sounds overlap.
        /// </summary>
        private static int _soundCounter = 0;

        public MainForm()
        {
            // Check for dev mode
            string[] args = Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the executable path at index 0, so index 1 is the first user
            // argument. Because of ToLower, "/DEV" also turns dev mode on.
            _devMode = args.Length > 1 && args[1].ToLower() == "/dev";

            // Sets the base form properties before the token prompt. InitializeComponents later
            // overrides the title, border and window state.
            InitializeComponent();
            
            // Pre-extract sound paths
            string soundsFolder = Path.Combine(Application.StartupPath, "sounds");
            // These paths are only built here. Whether the files exist is checked by PlaySound at
            // each call, so a missing file just means silence.
            _successSoundPath = Path.Combine(soundsFolder, "success.mp3");
            _deniedSoundPath = Path.Combine(soundsFolder, "denied.mp3");
            
            // The token prompt runs before the scanner and timers are set up. Construction carries
            // on only once a token is saved.
            if (string.IsNullOrEmpty(SettingsManager.LoadToken()))
            {
                ShowTokenDialog();
            }
            // Icons load before the controls are built, since the icon panel paints from them. The
            // controls are built before InitializeScanner because the scanner handlers and the
            // Load task write into the labels and panels.
            LoadFingerprintIcons();
            InitializeComponents();
            InitializeScanner();
            StartPulseAnimation();
            // Starts after InitializeScanner because each tick reads _scanner.IsInitialized.
            // Before that the null check would treat the device as disconnected.
            StartDeviceCheckTimer();
        }

        private void LoadFingerprintIcons()
        {
            try
            {
                // The icon is looked up next to the executable. A missing file is not an error:
                // both icon fields stay null and the icon area stays blank.
                string iconPath = Path.Combine(Application.StartupPath, "fingerprint-icon-512.png");
                if (File.Exists(iconPath))
                {
                    _blueFingerprintIcon = Image.FromFile(iconPath);
                    // The red variant is derived from the loaded blue image, so the two always
                    // share the same size and shape.
                    _redFingerprintIcon = ApplyColorFilter(_blueFingerprintIcon, _errorRed);
                }
            }
            catch (Exception ex)
            {
                // Show error for debugging - helps identify if file is missing
                MessageBox.Show($"Error cargando icono: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private Image ApplyColorFilter(Image original, Color targetColor)
        {
            // Built pixel by pixel with GetPixel and SetPixel, which is slow. A 512×512 icon is
            // 262,144 pixels, which is tolerable because this runs once at startup.
            Bitmap result = new Bitmap(original.Width, original.Height);
            // Copying into a Bitmap gives GetPixel access whatever Image subtype was loaded. The
            // copy is disposed at the end, and only the result is returned.
            Bitmap source = new Bitmap(original);
            
            for (int x = 0; x < source.Width; x++)
            {
                for (int y = 0; y < source.Height; y++)
                {
                    Color pixel = source.GetPixel(x, y);
                    // Preserve alpha (transparency), apply target color to visible pixels
                    if (pixel.A > 0)
                    {
                        // The pixel keeps its own alpha and takes the target's RGB. For example, a
                        // pixel with A=128 and any colour becomes (128, 244, 67, 54) when the
                        // target is the error red, so antialiased edges keep their softness.
                        Color newColor = Color.FromArgb(pixel.A, targetColor.R, targetColor.G, targetColor.B);
                        result.SetPixel(x, y, newColor);
                    }
                    else
                    {
                        result.SetPixel(x, y, pixel); // Keep transparent
                    }
                }
            }
            
            source.Dispose();
            return result;
        }

        private void ShowTokenDialog()
        {
            // The dialog is pre-filled with whatever token is stored, which may be empty on first
            // run.
            using (var dialog = new TokenDialog(SettingsManager.LoadToken()))
            {
                if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(dialog.Token))
                {
                    // Only a non-empty token is saved. Cancelling or leaving the field blank both
                    // end the process.
                    SettingsManager.SaveToken(dialog.Token);
                }
                else
                {
                    MessageBox.Show("Se requiere un token de monitor para continuar.", 
                        "Token Requerido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The message loop has not started yet, so Application.Exit would not stop it
                    Environment.Exit(0);
                }
            }
        }

        private void ShowSettingsDialog()
        {
            // The current token and backend URL pre-fill the dialog. The scanner, WebSocket and
            // updater instances are passed in as well.
            var currentToken = SettingsManager.LoadToken();
            var currentUrl = SettingsManager.LoadBackendUrl();
            
            using (var dialog = new SettingsDialog(currentToken, currentUrl, _scanner, _webSocketService, _autoUpdater))
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // Both values are written back only on OK. Cancelling leaves the stored
                    // settings and the current client untouched.
                    SettingsManager.SaveToken(dialog.Token);
                    SettingsManager.SaveBackendUrl(dialog.BackendUrl);
                    
                    // Recrear el cliente HTTP con los nuevos valores
                    // Los cambios se aplicarán automáticamente en la próxima solicitud
                    _backendClient?.Dispose();
                    // The old client is disposed and a new one built after the values are stored,
                    // so the later check-in requests go through this new instance.
                    _backendClient = new BackendClient();
                    
                    MessageBox.Show("Configuración guardada. Los cambios se aplicarán en la próxima solicitud.", 
                        "Configuración Guardada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void InitializeComponents()
        {
            // The working area, not the full screen bounds, is the base for every font and panel
            // size computed below.
            int screenHeight = Screen.PrimaryScreen.WorkingArea.Height;
            int screenWidth = Screen.PrimaryScreen.WorkingArea.Width;

            this.Text = "LorsaRel - Monitor de Huellas";
            // Kiosk mode: maximized and borderless. The dev-mode block below switches back to a
            // normal sizable 1200×800 window.
            this.WindowState = FormWindowState.Maximized;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = _bgLight;
            this.DoubleBuffered = true;
            
            // Set app icon from file
            try
            {
                // The window icon is optional. If the file is missing or unreadable, the form
                // simply keeps the default icon.
                string iconPath = Path.Combine(Application.StartupPath, "lannovan_icon.ico");
                if (File.Exists(iconPath))
                {
                    this.Icon = new Icon(iconPath);
                }
            }
            catch
            {
                // If icon not available, continue without it
            }
            
            // Dev mode: windowed, resizable
            if (_devMode)
            {
                this.WindowState = FormWindowState.Normal;
                this.FormBorderStyle = FormBorderStyle.Sizable;
                this.Size = new Size(1200, 800);
                this.StartPosition = FormStartPosition.CenterScreen;
            }
            
            // KeyPreview makes the form receive key presses before the focused child control does,
            // so F5 reaches MainForm_KeyDown wherever focus is.
            this.KeyPreview = true;
            this.KeyDown += MainForm_KeyDown;

            var mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = _bgLight
            };
            mainPanel.Paint += MainPanel_Paint;
            this.Controls.Add(mainPanel);

            // Warning icon (always create, but hidden - needed for controls)
            _warningPanel = new Panel
            {
                Size = new Size(60, 60),
                BackColor = Color.Transparent,
                Visible = false
            };
            _warningPanel.Paint += WarningPanel_Paint;
            _warningPanel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Placed 80 px from the right edge of the client width at this moment, 20 px from the
            // top. The Top|Right anchor keeps that offset when the parent is resized.
            _warningPanel.Location = new Point(this.ClientSize.Width - 80, 20);
            mainPanel.Controls.Add(_warningPanel);

            // Only show instruction label, hide status label (parpadea)
            _statusLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 16F, FontStyle.Regular),
                ForeColor = _textGray,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 20, 0, 10),
                Visible = false // Ocultar completamente para evitar parpadeo
            };
            mainPanel.Controls.Add(_statusLabel);

            // Main center area with perfect layout
            _centerPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };
            mainPanel.Controls.Add(_centerPanel);

            // Create layout container for icon and text
            _centerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Transparent
            };
            // Splits the center area into a 70% row for the fingerprint icon and a 30% row for the
            // instruction text, in a single column.
            _centerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 70));
            _centerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            _centerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _centerPanel.Controls.Add(_centerLayout);

            // Icon panel (campo de huella a color - sin contorno azul alrededor)
            _iconPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };
            _iconPanel.Paint += IconPanel_Paint;
            // The icon repaints about 30 times a second during the pulse, so it is double-buffered
            // to cut flicker.
            EnableDoubleBuffering(_iconPanel);
            _centerLayout.Controls.Add(_iconPanel, 0, 0);

            // Instruction label - moved to center panel with smaller size
            var instructionFontSize = Math.Max(32, Math.Min(64, (int)(screenHeight * 0.06)));
            _instructionLabel = new Label
            {
                Text = "ESCANEE SU HUELLA",
                Font = new Font("Segoe UI Light", instructionFontSize, FontStyle.Regular),
                ForeColor = _primaryBlue,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 10, 0, 0)
            };
            _centerLayout.Controls.Add(_instructionLabel, 0, 1);

            // Loading panel (shares same space as icon) - covers entire iconPanel
            _loadingPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Visible = false
            };
            _centerPanel.Controls.Add(_loadingPanel);
            // Added to the same center panel as the layout and docked to fill. BringToFront puts
            // it on top, so when it is visible it hides the icon row beneath it.
            _loadingPanel.BringToFront();

            // Loading panel layout with table layout
            var loadingLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 1,
                RowCount = 2
            };
            // Spinner on top in 60% of the height, "Identificando..." below in the remaining 40%.
            loadingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            loadingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            _loadingPanel.Controls.Add(loadingLayout);

            // Spinner container
            var spinnerContainer = new PictureBox
            {
                Size = new Size(100, 100),
                Anchor = AnchorStyles.None,
                BackColor = Color.Transparent
            };
            spinnerContainer.Paint += Spinner_Paint;
            loadingLayout.Controls.Add(spinnerContainer, 0, 0);

            // "Identificando..." label
            var identifyingFontSize = Math.Max(24, Math.Min(36, (int)(screenHeight * 0.035)));
            _identifyingLabel = new Label
            {
                Text = "Identificando...",
                Font = new Font("Segoe UI Light", identifyingFontSize, FontStyle.Regular),
                ForeColor = _primaryBlue,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 10, 0, 0)
            };
            loadingLayout.Controls.Add(_identifyingLabel, 0, 1);

            // Ticks every 50 ms on a pool thread. It moves the angle by 15°, so one full turn
            // takes 24 ticks, or 1.2 s. It keeps running for the life of the form, and repaints
            // only while the loading panel is visible.
            _spinnerTimer = new System.Timers.Timer(50);
            _spinnerTimer.Elapsed += (s, e) =>
            {
                _spinnerAngle += 15;
                if (_spinnerAngle >= 360) _spinnerAngle = 0;
                // The repaint is marshalled with Invoke, which waits for the UI thread. That
                // happens only when the loading panel is shown and the call comes from another
                // thread.
                if (_loadingPanel.Visible && spinnerContainer.InvokeRequired)
                {
                    spinnerContainer.Invoke(new Action(() => spinnerContainer.Invalidate()));
                }
            };
            _spinnerTimer.Start();

            // Member frame - centered in icon area, slightly above text
            int frameSize = Math.Max(250, Math.Min(400, (int)(Math.Min(screenWidth, screenHeight) * 0.25)));
            _memberFrame = new Panel
            {
                Size = new Size(frameSize, frameSize),
                BackColor = Color.Transparent,
                Visible = false
            };
            EnableDoubleBuffering(_memberFrame);
            _memberFrame.Paint += MemberFrame_Paint;
            // Posicionar en el centro del área del icono (no del _centerPanel)
            _centerPanel.Controls.Add(_memberFrame);
            // The frame is not docked, so it is re-centred on every layout pass of the center
            // panel. It is lifted 60 px so it sits slightly above the instruction text.
            _centerPanel.Layout += (s, e) =>
            {
                _memberFrame.Location = new Point(
                    (_centerPanel.Width - _memberFrame.Width) / 2,
                    (_centerPanel.Height - _memberFrame.Height) / 2 - 60
                );
            };

            // Member image - background for gym-member.png
            _memberImage = new PictureBox
            {
                Size = new Size(350, 350),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Visible = false,
                Anchor = AnchorStyles.None
            };

            // Result panel at bottom - smaller height
            var resultPanelHeight = Math.Max(180, Math.Min(320, (int)(screenHeight * 0.15)));
            // The height is 15% of the working area, clamped to 180–320 px. A 1040 px area gives
            // 156, which is raised to 180. Docking at the bottom of the main panel takes that
            // height from the area the center panel fills.
            _resultPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = resultPanelHeight,
                Margin = new Padding(
                    Math.Max(40, (int)(screenWidth * 0.05)),
                    20,
                    Math.Max(40, (int)(screenWidth * 0.05)),
                    Math.Max(30, (int)(screenHeight * 0.03))
                ),
                Visible = false,
                Padding = new Padding(20),
                BackColor = Color.Transparent,
                BorderStyle = BorderStyle.None
            };
            _resultPanel.Paint += ResultPanel_Paint;
            mainPanel.Controls.Add(_resultPanel);

            // Result panel layout with table layout for perfect centering
            var resultLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Transparent
            };
            resultLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            resultLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            resultLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _resultPanel.Controls.Add(resultLayout);

            // Result label - larger font
            var resultFontSize = Math.Max(24, Math.Min(40, (int)(screenHeight * 0.03)));
            // The font is 3% of the working-area height, clamped to 24–40 pt, so a 1040 px area
            // gives 31 pt. Text is bottom-aligned so it sits right above the reason line.
            _resultLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", resultFontSize, FontStyle.Bold),
                ForeColor = _primaryBlue,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomCenter,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 5)
            };
            resultLayout.Controls.Add(_resultLabel, 0, 0);

            // Reason label - smaller font
            var reasonFontSize = Math.Max(16, Math.Min(24, (int)(screenHeight * 0.02)));
            // The font is 2% of the working-area height, clamped to 16–24 pt, so a 1040 px area
            // gives 20 pt. It is top-aligned to sit under the name line.
            _reasonLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", reasonFontSize, FontStyle.Regular),
                ForeColor = _textGray,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopCenter,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 5, 0, 0)
            };
            resultLayout.Controls.Add(_reasonLabel, 0, 1);
        }

        private void EnableDoubleBuffering(Control control)
        {
            try
            {
                // DoubleBuffered is a protected property of Control, so it is set through
                // reflection with NonPublic binding. If anything fails, the error is ignored and
                // the control paints unbuffered.
                control.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    ?.SetValue(control, true, null);
            }
            catch { }
        }

        private void IconPanel_Paint(object sender, PaintEventArgs e)
        {
            // With no icon loaded, nothing is drawn, not even the background clear.
            if (_blueFingerprintIcon == null) return;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            e.Graphics.CompositingQuality = CompositingQuality.HighQuality;

            // Fill background
            e.Graphics.Clear(_bgLight);

            // Pick icon color based on state
            Image iconToDraw = _isRedIcon ? _redFingerprintIcon : _blueFingerprintIcon;
            
            if (iconToDraw == null) return;
            
            // The base size is 30% of the panel's smaller side, clamped to 250–400 px. A panel
            // 1900×700 gives 210, which is raised to 250.
            int iconSize = Math.Max(250, Math.Min(400, (int)(Math.Min(_iconPanel.Width, _iconPanel.Height) * 0.3)));
            // The pulse scale is applied to the clamped base. At 250 px the icon ranges from 237
            // px at scale 0.95 to 267 px at scale 1.07.
            int scaledSize = (int)(iconSize * _pulseScale); // Usar _pulseScale en lugar de _memberPulse
            
            // Draw icon directly (no pulsing circle behind)
            int centerX = _iconPanel.Width / 2;
            int centerY = _iconPanel.Height / 2;
            // The top-left corner is offset by half the scaled size, so the icon grows and shrinks
            // about the panel centre instead of its corner.
            int renderX = centerX - scaledSize / 2;
            int renderY = centerY - scaledSize / 2;
            
            // Draw icon directly (sin color matrix para mantener colores originales y transparencia)
            e.Graphics.DrawImage(
                iconToDraw,
                new Rectangle(renderX, renderY, scaledSize, scaledSize),
                0, 0, iconToDraw.Width, iconToDraw.Height,
                GraphicsUnit.Pixel
            );
        }

        private void MemberFrame_Paint(object sender, PaintEventArgs e)
        {
            // Painting is skipped while the frame is hidden or has no photo, so a frame shown
            // before its image arrives stays blank until LoadMemberImageAsync or
            // LoadDefaultMemberImage invalidates it.
            if (_memberFrame == null || !_memberFrame.Visible) return;
            
            // Solo dibujar marco si hay imagen
            if (_memberBitmap == null) return;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            e.Graphics.CompositingQuality = CompositingQuality.HighQuality;

            // Draw border with member-specific pulse
            var borderColor = _memberFrameBorderColor != Color.Empty ? _memberFrameBorderColor : _successGreen;
            // The border alpha follows the member pulse: 255×0.85 is 216 at the low point and 255
            // at the peak.
            using (Pen borderPen = new Pen(Color.FromArgb((int)(255 * _memberPulse), borderColor), 8f))
            {
                // The 8 px pen is centred on a rectangle inset by 8 px, so the stroke covers 4–12
                // px from each edge and does not get clipped.
                var borderRect = new Rectangle(8, 8, _memberFrame.Width - 16, _memberFrame.Height - 16);
                e.Graphics.DrawRectangle(borderPen, borderRect);
            }

            // Draw member image if available (foto cuadrada, íntegra)
            if (_memberBitmap != null)
            {
                // Imagen cuadrada centrada dentro del marco
                int imageMaxSize = Math.Min(_memberFrame.Width - 20, _memberFrame.Height - 20);
                // The photo is fitted into a square with 10 px margins. A 260 px frame gives a 240
                // px square at (10,10). A non-square source is stretched to fill that square.
                int imageX = (_memberFrame.Width - imageMaxSize) / 2;
                int imageY = (_memberFrame.Height - imageMaxSize) / 2;
                
                // Usar el tamaño completo de la imagen original (sin recorte)
                Rectangle destRect = new Rectangle(imageX, imageY, imageMaxSize, imageMaxSize);
                
                // ColorMatrix con efecto de pulso global + transparencia
                float globalAlpha = 0.9f + (_memberPulse - 0.85f) * 0.67f;
                
                // ColorMatrix que preserva colores originales (SIN cambios de color) + transparencia
                var colorMatrix = new ColorMatrix
                {
                    Matrix00 = 1f,  // Red - MANTENER original
                    Matrix11 = 1f,  // Green - MANTENER original
                    Matrix22 = 1f,  // Blue - MANTENER original
                    Matrix33 = globalAlpha, // Alpha/opacidad con efecto de pulso
                    Matrix44 = 1f   // Preserve transparency (alpha channel original de la imagen)
                };
                
                using (var attributes = new ImageAttributes())
                {
                    // The diagonal matrix leaves RGB unchanged and scales alpha by 0.9 + (pulse −
                    // 0.85) × 0.67. That is 0.90 at pulse 0.85 and about 1.0 at pulse 1.0, so the
                    // photo fades slightly in step with the border. Matrix44 is the matrix's
                    // constant term, not a colour channel.
                    attributes.SetColorMatrix(colorMatrix);
                    
                    // Dibujar imagen completa (cuadrada, sin corte, transparencia preservada)
                    e.Graphics.DrawImage(
                        _memberBitmap,
                        destRect,
                        0,
                        0,
                        _memberBitmap.Width,
                        _memberBitmap.Height,
                        GraphicsUnit.Pixel,
                        attributes
                    );
                }
            }
        }

        private void MainPanel_Paint(object sender, PaintEventArgs e)
        {
            // Fill background
            using (var bgBrush = new SolidBrush(_bgLight))
            {
                // Only the invalidated region is filled, which is enough because the whole panel
                // is a single flat colour.
                e.Graphics.FillRectangle(bgBrush, e.ClipRectangle);
            }
        }

        private void ResultPanel_Paint(object sender, PaintEventArgs e)
        {
            // Panel transparente - sin cuadrado visible, solo texto
        }
        
        // Add icon and text centering to the center panel layout
        private void CenterIconAndText()
        {
            _centerPanel.Layout += (s, e) =>
            {
                if (_iconPanel != null && _instructionLabel != null)
                {
                    int panelCenterX = _centerPanel.Width / 2;
                    int panelCenterY = _centerPanel.Height / 2;
                    
                    // Center icon at panel center with equal spacing
                    _iconPanel.Location = new Point(
                        panelCenterX - 300, 
                        panelCenterY - 350
                    );
                    _instructionLabel.Location = new Point(
                        panelCenterX - 600,
                        panelCenterY + 100
                    );
                    _instructionLabel.Width = 1200;
                }
            };
        }

        // Key event to open settings (F5)
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // F5 opens the settings dialog. Because of KeyPreview, it works whichever child
            // control has focus.
            if (e.KeyCode == Keys.F5)
            {
                ShowSettingsDialog();
            }
        }

        /// <summary>
        /// Draws a 270° arc whose start angle is _spinnerAngle, leaving a 90° gap that appears to
        /// rotate as the timer advances the angle.
        /// </summary>
        private void Spinner_Paint(object sender, PaintEventArgs e)
        {
            var pictureBox = sender as PictureBox;
            if (pictureBox == null) return;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int centerX = pictureBox.Width / 2;
            int centerY = pictureBox.Height / 2;
            // The radius is pulled in by 8 px so the 8 px round-capped pen stays inside the box. A
            // 100×100 box gives a radius of 42.
            int radius = Math.Min(pictureBox.Width, pictureBox.Height) / 2 - 8;

            using (Pen spinnerPen = new Pen(_primaryBlue, 8f))
            {
                spinnerPen.StartCap = LineCap.Round;
                spinnerPen.EndCap = LineCap.Round;
                e.Graphics.DrawArc(spinnerPen,
                    centerX - radius, centerY - radius,
                    radius * 2, radius * 2,
                    _spinnerAngle, 270);
            }
        }

        /// <summary>
        /// Animation timer: every 33 ms on a pool thread it steps the icon pulse and the
        /// member-frame pulse independently, then asks the UI thread to repaint the affected panel.
        /// </summary>
        private void StartPulseAnimation()
        {
            // Timer ultra-fluido para animaciones (33ms = ~30fps)
            _pulseTimer = new System.Timers.Timer(33);
            // The icon scale changes only while the icon panel is visible and no request is
            // pending. During a request the scale is frozen at its last value.
            _pulseTimer.Elapsed += (s, e) =>
            {
                // Always animate when panels are visible (member or fingerprint)
                if (_iconPanel != null && _iconPanel.Visible && !_isProcessing)
                {
                    // Pulso ultra-suave con movimientos infinitesimales
                    if (_pulseGrowing)
                    {
                        // Steps of 0.004 between 0.95 and 1.07 take 30 ticks each way. At 33 ms
                        // that is about 1 s to grow and 1 s to shrink.
                        _pulseScale += 0.004f; // Movimiento ultra-lento para máxima suavidad
                        _pulseBrightness = 0.9f + (_pulseScale - 0.95f) * 0.5f;
                        // The value is clamped to the bound before the direction flips, so
                        // accumulated float error cannot push the scale past 1.07 or below 0.95.
                        if (_pulseScale >= 1.07f)
                        {
                            _pulseScale = 1.07f;
                            _pulseBrightness = 1.0f;
                            _pulseGrowing = false;
                        }
                    }
                    else
                    {
                        _pulseScale -= 0.004f;
                        _pulseBrightness = 0.9f + (_pulseScale - 0.95f) * 0.5f;
                        if (_pulseScale <= 0.95f)
                        {
                            _pulseScale = 0.95f;
                            _pulseBrightness = 0.9f;
                            _pulseGrowing = true;
                        }
                    }

                    // Invalidate icon panel to trigger smooth repaint with new scale and brightness
                    if (_iconPanel.InvokeRequired)
                    {
                        // BeginInvoke queues the repaint without blocking the timer thread, so a
                        // busy UI thread cannot stall the animation timer.
                        _iconPanel.BeginInvoke(new Action(() => _iconPanel.Invalidate()));
                    }
                    else
                    {
                        _iconPanel.Invalidate();
                    }
                }
                
                // Pulso independiente para el frame del miembro (verde)
                if (_memberFrame != null && _memberFrame.Visible)
                {
                    // Pulso muy suave e infinitesimal: 0.85 -> 1.0 -> 0.85
                    if (_memberPulseGrowing)
                    {
                        // Steps of 0.010 between 0.85 and 1.0 take 15 ticks each way, about 0.5 s
                        // per half cycle, so the member frame pulses faster than the icon.
                        _memberPulse += 0.010f; // Movimiento infinitesimal
                        if (_memberPulse >= 1.0f)
                        {
                            _memberPulse = 1.0f;
                            _memberPulseGrowing = false;
                        }
                    }
                    else
                    {
                        _memberPulse -= 0.010f; // Movimiento infinitesimal
                        if (_memberPulse <= 0.85f)
                        {
                            _memberPulse = 0.85f;
                            _memberPulseGrowing = true;
                        }
                    }
                    
                    // This repaint is queued on the UI thread in the same way as the icon repaint,
                    // and only while the member frame is visible.
                    if (_memberFrame.InvokeRequired)
                    {
                        _memberFrame.BeginInvoke(new Action(() => _memberFrame.Invalidate()));
                    }
                    else
                    {
                        _memberFrame.Invalidate();
                    }
                }
            };
            _pulseTimer.Start();
        }

        /// <summary>
        /// Creates the backend client and scanner, subscribes the three scanner events, then starts
        /// the optional WebSocket service and the updater. The update check and device start are
        /// hooked to Shown and Load so they run after the window exists.
        /// </summary>
        private void InitializeScanner()
        {
            _backendClient = new BackendClient();
            _scanner = new FingerprintScanner();
            // Status and error events only keep the status label hidden. Captures go to
            // Scanner_OnFingerprintCaptured, which drives the whole check-in flow.
            _scanner.OnStatusChanged += Scanner_OnStatusChanged;
            _scanner.OnError += Scanner_OnError;
            _scanner.OnFingerprintCaptured += Scanner_OnFingerprintCaptured;

            // Initialize WebSocket service for member enrollment (optional)
            InitializeWebSocketService();
            
            // Initialize auto-updater
            InitializeAutoUpdater();
            
            // Check for updates after 2 seconds to ensure UI is ready
            this.Shown += (s, e) =>
            {
                // The first update check runs two seconds after the form is shown, on a pool
                // thread. The UpdateAvailable handler therefore has to marshal its dialog to the
                // UI thread.
                Task.Delay(2000).ContinueWith(t =>
                {
                    _autoUpdater?.CheckForUpdates();
                });
            };

            // Device initialization runs off the UI thread once the form has its handle (Load), so the
            // form can appear first. Every UI change from it goes through Invoke.
            this.Load += (s, e) => Task.Run(() =>
            {
                // Opening the device can block, so it runs inside Task.Run. On success the scan
                // prompt and the blue pulsing icon are restored, and only then is scanning
                // started.
                if (_scanner.Initialize())
                {
                    // Hide status label immediately and show instruction label - NO MORE BLINKING
                    this.Invoke(new Action(() =>
                    {
                        _statusLabel.Text = "";
                        _statusLabel.Visible = false; // Ocultar completamente, no solo vacío
                        _instructionLabel.Text = "ESCANEE SU HUELLA";
                        _instructionLabel.ForeColor = _primaryBlue;
                        
                        // Show icon with animation
                        _isRedIcon = false;
                        _iconPanel.Visible = true;
                        _pulseScale = 1.0f;
                        _pulseBrightness = 1.0f;
                        _pulseGrowing = true;
                        _iconPanel.Invalidate();
                    }));
                    
                    // Scanning starts after the UI is reset, so a capture cannot arrive before the
                    // prompt is on screen. A start failure is the one case that shows the status
                    // label in red.
                    if (!_scanner.StartScanning())
                    {
                        this.Invoke(new Action(() =>
                        {
                            _statusLabel.Text = "Error al iniciar escaneo";
                            _statusLabel.ForeColor = _errorRed;
                            _statusLabel.Visible = true;
                        }));
                    }
                }
                else
                {
                    // If the device cannot be opened, scanning is not attempted at all. The
                    // device-check timer also keeps the warning triangle visible because
                    // IsInitialized stays false.
                    this.Invoke(new Action(() =>
                    {
                        _statusLabel.Text = "No se pudo inicializar el dispositivo";
                        _statusLabel.ForeColor = _errorRed;
                        _statusLabel.Visible = true;
                    }));
                }
            });
        }

        /// <summary>
        /// Called again on the UI thread through Invoke when raised elsewhere. Its only effect is
        /// to keep the status label hidden, so status text never flickers on screen.
        /// </summary>
        private void Scanner_OnStatusChanged(object sender, string status)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => Scanner_OnStatusChanged(sender, status)));
                return;
            }

            // No mostrar status label - eliminar parpadeo completamente
            // Solo mostrar instruction label que está siempre visible
            _statusLabel.Visible = false;
        }

        /// <summary>
        /// Scanner errors are handled the same way as status changes: marshalled to the UI thread
        /// and kept off screen.
        /// </summary>
        private void Scanner_OnError(object sender, string error)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => Scanner_OnError(sender, error)));
                return;
            }

            // No mostrar errores en status label
            _statusLabel.Visible = false;
        }

        /// <summary>
        /// Handles one capture from start to end. It broadcasts the image, then, if check-ins are
        /// enabled and no request is pending, clears the previous result, shows the spinner, awaits
        /// the backend and displays the answer. In every case it finally schedules the return to
        /// the prompt five seconds later.
        /// </summary>
        private async void Scanner_OnFingerprintCaptured(object sender, FingerprintCapturedEventArgs e)
        {
            // ALWAYS broadcast fingerprint to WebSocket clients (enrollment apps), even during check-in
            try
            {
                if (_webSocketService != null && _webSocketService.IsRunning)
                {
                    // ImageData arrives as base64 and is decoded to raw bytes for the broadcast. A
                    // decode or send failure is logged and does not stop the check-in below.
                    byte[] imageBytes = Convert.FromBase64String(e.ImageData);
                    _webSocketService.BroadcastFingerprint(
                        imageBytes,
                        e.Quality.ToString(),
                        e.Width,
                        e.Height,
                        e.TemplateData);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"WebSocket broadcast failed (non-critical): {ex.Message}");
                // Never let WebSocket errors affect check-in flow
            }
            
            // Only process check-ins if enabled (disabled during enrollment)
            if (!_scanner.ProcessCheckIns)
            {
                // With ProcessCheckIns off, only the broadcast happens. The screen is left as it
                // is and no backend call is made.
                return;
            }
            
            // While one request is pending, any further capture is dropped here, after its
            // broadcast, so only one backend call is in flight at a time.
            if (_isProcessing) return;
            // This cancels any pending five-second reset from the previous scan. Without it, that
            // reset could wipe the new result part-way. For example, scan A at 0 s ends at 1 s and
            // schedules a reset for 6 s; scan B at 3 s cancels it, and B's result then stays until
            // B's own reset.
            _isProcessing = true;

            // Cancel previous reset timer
            _resetCts?.Cancel();

            // Hide member image and result panel immediately, on the UI thread, where the frame
            // paints the member bitmap
            this.Invoke(new Action(() =>
            {
                _memberBitmap?.Dispose();
                _memberBitmap = null;
                _memberImage.Visible = false;
                _memberFrame.Visible = false;
                _resultPanel.Visible = false;
                _resultLabel.Text = "";
                _reasonLabel.Text = "";
                _isRedIcon = false;
                _iconPanel.Invalidate();
            }));

            // The spinner is shown only when InvokeRequired is true, that is, when the capture
            // event is being handled off the UI thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() =>
                {
                    _iconPanel.Visible = false;
                    _loadingPanel.Visible = true;
                    _loadingPanel.BringToFront();
                    _identifyingLabel.Text = "Identificando...";
                    _identifyingLabel.ForeColor = _primaryBlue;
                }));
            }

            try
            {
                // Sends the image, template, size and quality. Any exception, including a network
                // failure, goes to the catch block, which puts the icon back with the error
                // message.
                var response = await _backendClient.SendFingerprintAsync(
                    e.ImageData,
                    e.TemplateData,
                    e.Width,
                    e.Height,
                    e.Quality);

                // Coming back from the await, the code may be on any thread. The result is applied
                // through Invoke when InvokeRequired is true.
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() =>
                    {
                        DisplayResult(response);
                    }));
                }
            }
            catch (Exception ex)
            {
                // On failure the spinner is hidden and the icon restored, and the exception text
                // appears in the status label until the reset hides it.
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() =>
                    {
                        _statusLabel.Text = $"Error: {ex.Message}";
                        _statusLabel.ForeColor = _errorRed;
                        _statusLabel.Visible = true;
                        _loadingPanel.Visible = false;
                        _iconPanel.Visible = true;
                    }));
                }
            }
            finally
            {
                // The flag is cleared before the reset is scheduled. From here on a new capture is
                // accepted, and it will cancel this reset.
                _isProcessing = false;
                // A new token source is created for each request, so the next capture's Cancel
                // call affects only the reset scheduled here.
                _resetCts = new CancellationTokenSource();
                var token = _resetCts.Token;
                // The continuation is tied to the token, so cancelling it before the five seconds
                // end keeps the reset from running. The IsCanceled check also covers a delay that
                // itself ends cancelled.
                Task.Delay(5000, token).ContinueWith(t =>
                {
                    // The reset clears the result, hides the spinner and member frame, shows the
                    // blue icon with the prompt, and restarts both pulses from 1.0.
                    if (t.IsCanceled) return;
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new Action(() =>
                        {
                            _resultPanel.Visible = false;
                            _resultLabel.Text = "";
                            _reasonLabel.Text = "";
                            _loadingPanel.Visible = false;
                            _iconPanel.Visible = true;
                            
                            // Reset to initial state - no MORE BLINKING
                            _statusLabel.Visible = false; // Ocultar completamente
                            _instructionLabel.Text = "ESCANEE SU HUELLA";
                            _instructionLabel.ForeColor = _primaryBlue;
                            _isRedIcon = false;
                            
                            // Reset animations
                            _pulseScale = 1.0f;
                            _pulseBrightness = 1.0f;
                            _pulseGrowing = true;
                            _memberPulse = 1.0f;
                            _memberPulseGrowing = true;
                            
                            _iconPanel.Invalidate();
                            
                            _memberImage.Visible = false;
                            _memberFrame.Visible = false;
                        }));
                    }
                }, token);
            }
        }

        /// <summary>
        /// Must run on the UI thread. It picks one of four screens in a fixed order: unrecognized
        /// print, access granted, denied with a known member, or generic denial. It then shows the
        /// result panel and plays a sound chosen only by AccessGranted.
        /// </summary>
        private void DisplayResult(BackendResponse response)
        {
            _loadingPanel.Visible = false;
            // Try to extract member image from response (could be in data.memberImageUrl or response.MemberImageUrl)
            var memberImageUrl = response.MemberImageUrl ?? ExtractMemberImageUrl(response);
            // The image URL comes from the top-level MemberImageUrl field, falling back to the
            // nested matchResult entry in Data. The friendly text is worked out once and used by
            // the two denial branches.
            var memberName = response.MemberName;
            // Solo mostrar mensajes profesionales, no errores técnicos
            var friendlyMessage = GetFriendlyMessage(response);
            var message = response.Message ?? "";
            // This is checked before AccessGranted, so a "fingerprint-not-recognized" error type,
            // or a message containing "not recognized" in any letter case, always takes the
            // red-icon branch.
            bool isUnrecognized = response.ErrorType == "fingerprint-not-recognized" || 
                                  message.IndexOf("not recognized", StringComparison.OrdinalIgnoreCase) >= 0;

            // Clear reason label - no debe decir "Huella no reconocida" dos veces
            _reasonLabel.Text = "";
            
            // Keeps the red fingerprint icon on screen and hides the member frame. This is the
            // only branch that sets _isRedIcon.
            if (isUnrecognized)
            {
                // Huella no reconocida - mostrar mensaje profesional
                _statusLabel.Visible = false;
                _resultLabel.Text = "Huella no reconocida";
                _resultLabel.ForeColor = _errorRed;
                _reasonLabel.Text = ""; // No mostrar razón duplicada
                _resultPanel.BackColor = Color.Transparent;
                _instructionLabel.Text = "HUELLA NO RECONOCIDA";
                _instructionLabel.ForeColor = _errorRed;
                _isRedIcon = true;
                _iconPanel.Visible = true;
                _iconPanel.Invalidate();
                
                // Hide member info
                _memberImage.Visible = false;
                _memberFrame.Visible = false;
                _memberBitmap = null;
            }
            else if (response.AccessGranted)
            {
                // Acceso permitido - mostrar nombre
                _statusLabel.Visible = false;
                // If the backend sends no name, a generic identified-user text is shown instead.
                _resultLabel.Text = !string.IsNullOrEmpty(memberName) ? memberName : "Usuario identificado";
                _resultLabel.ForeColor = _successGreen;
                _reasonLabel.Text = ""; // No mostrar mensaje técnico de éxito
                _resultPanel.BackColor = Color.Transparent;
                _instructionLabel.Text = "ACCESO PERMITIDO";
                _instructionLabel.ForeColor = _successGreen;
                _iconPanel.Visible = false;
                _isRedIcon = false;
                
                // Mostrar frame verde para usuario identificado con acceso permitido
                _memberFrame.Visible = true;
                _memberFrameBorderColor = _successGreen;
                _memberPulse = 1.0f;
                _memberPulseGrowing = true;
                _memberFrame.BringToFront();
                
                // The frame is shown first and its photo arrives later. Painting skips the frame
                // until one of the loaders sets _memberBitmap and invalidates it.
                if (!string.IsNullOrEmpty(memberImageUrl))
                {
                    // Started without awaiting. DisplayResult runs on the UI thread, so the
                    // method's awaits resume there and the bitmap swap also happens on the UI
                    // thread.
                    _ = LoadMemberImageAsync(memberImageUrl);
                }
                else
                {
                    // Try loading default gym-member.png if no image URL
                    LoadDefaultMemberImage();
                }
            }
            else if (!string.IsNullOrEmpty(memberName))
            {
                // Usuario identificado pero acceso denegado con nombre
                _statusLabel.Visible = false;
                _resultLabel.Text = memberName;
                _resultLabel.ForeColor = _errorRed;
                // Only this branch fills the reason line, with the member's name above it in red
                // and the friendly denial text below.
                _reasonLabel.Text = friendlyMessage; // Mostrar razón profesional
                _reasonLabel.ForeColor = _textGray;
                _resultPanel.BackColor = Color.Transparent;
                _instructionLabel.Text = "ACCESO DENEGADO";
                _instructionLabel.ForeColor = _errorRed;
                _isRedIcon = false;
                _iconPanel.Visible = false;
                
                // Mostrar frame rojo para acceso denegado con usuario identificado
                _memberFrame.Visible = true;
                _memberFrameBorderColor = _errorRed;
                _memberPulse = 1.0f;
                _memberPulseGrowing = true;
                _memberFrame.BringToFront();
                
                if (!string.IsNullOrEmpty(memberImageUrl))
                {
                    _ = LoadMemberImageAsync(memberImageUrl);
                }
                else
                {
                    // Try loading default gym-member.png if no image URL
                    LoadDefaultMemberImage();
                }
            }
            else
            {
                // Error genérico - solo mostrar mensaje profesional
                _statusLabel.Visible = false;
                // Without a member name the friendly text itself becomes the main line, and the
                // reason line stays empty.
                _resultLabel.Text = friendlyMessage;
                _resultLabel.ForeColor = _errorRed;
                _reasonLabel.Text = ""; // No mostrar razón duplicada
                _resultPanel.BackColor = Color.Transparent;
                _instructionLabel.Text = "ACCESO DENEGADO";
                _instructionLabel.ForeColor = _errorRed;
                _isRedIcon = false;
                _iconPanel.Visible = false;
                
                // Hide member info completely for generic errors
                _memberImage.Visible = false;
                _memberFrame.Visible = false;
                _memberBitmap = null; // Reset bitmap
            }
            
            // Ensure result panel is always visible
            _resultPanel.Visible = true;
            
            // Play sound based on access result
            if (response.AccessGranted)
            {
                // The sound depends only on AccessGranted, not on which branch above was chosen.
                PlaySound(_successSoundPath);
            }
            else
            {
                PlaySound(_deniedSoundPath);
            }
        }
        
        /// <summary>
        /// Plays an MP3 through MCI without waiting, under a new alias each time, and closes that
        /// alias on a background task three seconds later. A null, empty or missing path does
        /// nothing.
        /// </summary>
        private void PlaySound(string soundPath)
        {
            if (string.IsNullOrEmpty(soundPath) || !File.Exists(soundPath))
            {
                return;
            }
            
            try
            {
                // Use unique alias for each sound call to prevent high CPU usage issues
                int soundId = Interlocked.Increment(ref _soundCounter);
                // Each call gets its own alias from the shared counter, so closing one playback
                // never touches another that is still playing.
                string alias = $"sound{soundId}";
                
                // Close any previously open alias first (with same unique alias)
                mciSendString($"close {alias}", null, 0, IntPtr.Zero);
                
                // Open with explicit type and unique alias
                int openResult = mciSendString($"open \"{soundPath}\" type mpegvideo alias {alias}", null, 0, IntPtr.Zero);
                // MCI returns 0 on success. If the open fails, nothing is played and no close is
                // scheduled for this alias.
                if (openResult == 0) // MCIERR_NOERROR
                {
                    // Play without waiting
                    mciSendString($"play {alias}", null, 0, IntPtr.Zero);

                    // Close asynchronously with delay to ensure playback completes
                    Task.Run(async () =>
                    {
                        try
                        {
                            // The alias is closed three seconds after play starts, whether or not
                            // the file has finished.
                            await Task.Delay(3000); // Wait 3 seconds for playback to finish
                            mciSendString($"close {alias}", null, 0, IntPtr.Zero);
                        }
                        catch { }
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Could not play sound: {ex.Message}");
            }
        }

        // Helper method to extract member image URL from response
        private string ExtractMemberImageUrl(BackendResponse response)
        {
            // Walks Data as a Dictionary<string, object>, then the "matchResult" entry as another
            // such dictionary, then reads "memberImageUrl". Any other shape, or any exception,
            // gives null.
            try
            {
                if (response.Data is Dictionary<string, object> data)
                {
                    if (data.TryGetValue("matchResult", out var matchResultObj) && 
                        matchResultObj is Dictionary<string, object> matchResult &&
                        matchResult.TryGetValue("memberImageUrl", out var imageUrlObj))
                    {
                        return imageUrlObj?.ToString();
                    }
                }
            }
            catch { }
            return null;
        }

        // Get friendly, professional message - sin mensajes técnicos (solo para denegados)
        private string GetFriendlyMessage(BackendResponse response)
        {
            // The error type is lowercased for comparison, and the message is searched
            // case-insensitively. The first matching rule wins. For example, a null error type
            // with the message "Fuera de horario" hits the "horario" rule and returns "Fuera del
            // horario permitido".
            var errorType = response.ErrorType?.ToLowerInvariant() ?? "";
            var message = response.Message ?? "";
            
            // Solo mensajes para acceso denegado (huella no reconocida, etc)
            // NO mostrar mensajes de éxito - solo nombre
            if (errorType == "fingerprint-not-recognized" || message.IndexOf("not recognized", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Huella no reconocida";
            }
            // Order matters: a message containing both "membresía" and "horario" gets the
            // membership text, because this rule is tested first.
            if (errorType == "expired-inactive-membership" || message.IndexOf("membresía", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Membresía vencida o inactiva";
            }
            if (errorType == "outside-schedule" || message.IndexOf("horario", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Fuera del horario permitido";
            }
            if (errorType == "service-unavailable" || message.IndexOf("matching service unavailable", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Servicio de huellas no disponible";
            }
            
            // Mensajes genéricos profesionales
            if (string.IsNullOrEmpty(response.Message))
            {
                // With no matching rule and no message, a plain denial text is shown.
                return "Acceso denegado";
            }
            
            // Any other message from the backend is shown exactly as received.
            return response.Message;
        }

        // Load image asynchronously
        private async Task LoadMemberImageAsync(string url)
        {
            // Downloads the photo with its own HttpClient and swaps it into _memberBitmap. A
            // failure is logged and leaves the frame without a photo.
            try
            {
                using (var client = new HttpClient())
                using (var ms = new MemoryStream(await client.GetByteArrayAsync(url)))
                using (var bitmap = Image.FromStream(ms))
                {
                    _memberBitmap?.Dispose(); // Dispose previous bitmap
                    // An image decoded with Image.FromStream needs its stream to stay open for its
                    // whole life. The clone is independent of the stream, so it survives the using
                    // block that disposes the stream and the decoded image.
                    _memberBitmap = (Image)bitmap.Clone();
                    // No usar _memberImage, solo _memberFrame
                    _memberImage.Visible = false;
                }
                // Showing and invalidating the frame makes MemberFrame_Paint draw the new photo
                // with the current border colour.
                _memberFrame.Visible = true;
                _memberFrame.Invalidate();
            }
            catch (Exception ex)
            {
                Logger.Warn($"No se pudo cargar la imagen del miembro: {ex.Message}");
                // With _memberBitmap null, MemberFrame_Paint draws nothing, so neither border nor
                // photo appears for this result.
                _memberImage.Visible = false;
                _memberBitmap = null;
            }
        }

        // Warning icon panel paint (triangle)
        private void WarningPanel_Paint(object sender, PaintEventArgs e)
        {
            // Nothing is drawn while the panel is hidden. The device-check timer toggles its
            // visibility every second.
            if (!_warningPanel.Visible) return;
            
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            
            // Fits a 40 px triangle in the 60 px panel with a 10 px margin. The corners are at
            // (30,10), (50,50) and (10,50).
            int size = 40;
            int centerX = (_warningPanel.Width - size) / 2;
            int centerY = (_warningPanel.Height - size) / 2;
            
            // Draw triangle
            using (Brush warningBrush = new SolidBrush(Color.FromArgb(255, 152, 0))) // Orange
            {
                PointF[] triangle = {
                    new PointF(centerX + size / 2, centerY), // Top
                    new PointF(centerX + size, centerY + size), // Bottom right
                    new PointF(centerX, centerY + size) // Bottom left
                };
                g.FillPolygon(warningBrush, triangle);
            }
            
            // Draw exclamation mark
            using (Brush whiteBrush = new SolidBrush(Color.White))
            {
                // The bar of the exclamation mark is 4 px wide, at x = 28 from y = 20, and 14 px
                // tall (size/2 − 6).
                g.FillRectangle(whiteBrush, centerX + size / 2 - 2, centerY + size / 4, 4, size / 2 - 6);
                // The 6 px dot is placed at (27, 38), below the bar and inside the triangle's
                // lower half.
                g.FillEllipse(whiteBrush, centerX + size / 2 - 3, centerY + size * 3 / 4 - 2, 6, 6);
            }
        }
        
        // Load default gym-member.png image
        private void LoadDefaultMemberImage()
        {
            // Loads the bundled default photo when the backend sends no URL. A missing file leaves
            // the frame blank, and load errors are only logged.
            try
            {
                string defaultImagePath = Path.Combine(Application.StartupPath, "gym-member.png");
                if (File.Exists(defaultImagePath))
                {
                    // The file is read on the calling thread, and only the swap into _memberBitmap
                    // is moved to the UI thread when needed.
                    var defaultImage = Image.FromFile(defaultImagePath);
                    // The old bitmap is disposed before the new one replaces it, on the UI thread,
                    // so the paint handler never sees a disposed image.
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new Action(() =>
                        {
                            _memberBitmap?.Dispose();
                            _memberBitmap = defaultImage;
                            _memberFrame.Invalidate();
                        }));
                    }
                    else
                    {
                        _memberBitmap?.Dispose();
                        _memberBitmap = defaultImage;
                        _memberFrame.Invalidate();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error loading default member image: {ex.Message}");
            }
        }
        
        // Start device check timer (1 second interval)
        private void StartDeviceCheckTimer()
        {
            // Once a second on a pool thread, it shows the warning triangle when the scanner
            // reports it is not initialized, and hides it when it is.
            _deviceCheckTimer = new System.Timers.Timer(1000);
            _deviceCheckTimer.Elapsed += (s, e) =>
            {
                try
                {
                    // A null scanner counts as disconnected, which shows the triangle.
                    bool isConnected = _scanner?.IsInitialized ?? false;
                    
                    // Update UI on main thread - ALWAYS update, even if no change (ensures instant response)
                    this.BeginInvoke(new Action(() =>
                    {
                        // Visibility is set on every tick, even when it has not changed. If
                        // BeginInvoke throws, for example before the window handle exists, the
                        // catch below drops that tick.
                        _warningPanel.Visible = !isConnected;
                    }));
                }
                catch
                {
                    // Ignore errors
                }
            };
            _deviceCheckTimer.Start();
        }

        // WebSocket service initialization (non-blocking, optional)
        private void InitializeWebSocketService()
        {
            try
            {
                // Listens on port 8082. Client connects and disconnects are only logged, so the UI
                // never depends on this service.
                _webSocketService = new WebSocketService(8082);
                
                // Log events only (no UI changes)
                _webSocketService.OnClientConnected += (s, e) =>
                {
                    Logger.Info($"WebSocket client connected: {e.UserId}");
                };
                
                _webSocketService.OnClientDisconnected += (s, e) =>
                {
                    Logger.Info($"WebSocket client disconnected: {e.UserId}");
                };
                
                // If it fails, don't block the app - just log and continue
                if (_webSocketService.Start())
                {
                    Logger.Info($"WebSocket service started successfully on port {_webSocketService.Port}");
                }
                else
                {
                    Logger.Warn("WebSocket service failed to start, but continuing...");
                }
            }
            catch (Exception ex)
            {
                // Don't let WebSocket failures block the app - it's optional
                Logger.Error($"Failed to initialize WebSocket service (non-critical): {ex.Message}");
            }
        }

        // Auto-updater initialization (prompt when a new version is found)
        private void InitializeAutoUpdater()
        {
            try
            {
                // Get current version from assembly
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string currentVersion = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
                
                // The handler below asks the user before DownloadAndInstallUpdate is called.
                // Declining only logs, and the next check can offer the same version again.
                _autoUpdater = new AutoUpdater(currentVersion);
                
                // Mostrar prompt SOLO cuando salga una nueva versión
                _autoUpdater.UpdateAvailable += (s, updateInfo) =>
                {
                    try
                    {
                        // Ensure we invoke on UI thread
                        if (this.InvokeRequired)
                        {
                            // CheckForUpdates is called both from the pool-thread Shown check and
                            // from the UI-thread timer, so the dialog is shown directly or through
                            // Invoke depending on where the event arrives.
                            this.Invoke(new Action(() =>
                            {
                                Logger.Info($"Showing update dialog for version {updateInfo.NewVersion}");
                                var result = MessageBox.Show(
                                    $"Hay una nueva versión disponible: {updateInfo.NewVersion}\n\n¿Desea descargar e instalar la actualización ahora?",
                                    "Actualización Disponible",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Information);
                                
                                if (result == DialogResult.Yes)
                                {
                                    Logger.Info("User accepted update. Starting download...");
                                    _autoUpdater.DownloadAndInstallUpdate(updateInfo.DownloadUrl, updateInfo.NewVersion);
                                }
                                else
                                {
                                    Logger.Info("User declined update.");
                                }
                            }));
                        }
                        else
                        {
                            Logger.Info($"Showing update dialog for version {updateInfo.NewVersion}");
                            var result = MessageBox.Show(
                                $"Hay una nueva versión disponible: {updateInfo.NewVersion}\n\n¿Desea descargar e instalar la actualización ahora?",
                                "Actualización Disponible",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Information);
                            
                            if (result == DialogResult.Yes)
                            {
                                Logger.Info("User accepted update. Starting download...");
                                _autoUpdater.DownloadAndInstallUpdate(updateInfo.DownloadUrl, updateInfo.NewVersion);
                            }
                            else
                            {
                                Logger.Info("User declined update.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error in UpdateAvailable handler: {ex.Message}");
                    }
                };
                
                // Check every 10 minutes in background (silent)
                var timer = new System.Windows.Forms.Timer { Interval = 600000 }; // 10 minutes
                // This is a Windows Forms timer, so its Tick and the check run on the UI thread.
                // The 600000 ms interval is ten minutes.
                timer.Tick += (s, e) => _autoUpdater.CheckForUpdates();
                timer.Start();
                
                Logger.Info($"Auto-updater initialized (Current version: {currentVersion})");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to initialize auto-updater: {ex.Message}");
            }
        }

        // Convert image from base64 to PNG bytes for enrollment
        private byte[] ConvertImageToPng(string base64Image, int width, int height)
        {
            try
            {
                // Decode base64 to bytes
                var imageBytes = Convert.FromBase64String(base64Image);
                
                // Create bitmap from raw image data
                using (var ms = new MemoryStream())
                {
                    using (var bitmap = CreateBitmapFromRawData(imageBytes, width, height))
                    {
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error converting image to PNG: {ex.Message}");
                return null;
            }
        }

        private Bitmap CreateBitmapFromRawData(byte[] rawData, int width, int height)
        {
            // Create a grayscale bitmap from raw fingerprint data
            var bitmapData = new byte[rawData.Length * 3];
            for (int i = 0; i < rawData.Length; i++)
            {
                bitmapData[i * 3] = rawData[i];     // Blue
                bitmapData[i * 3 + 1] = rawData[i]; // Green
                bitmapData[i * 3 + 2] = rawData[i]; // Red
            }

            var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var bmpData = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            for (int y = 0; y < height; y++)
            {
                var ptr = new IntPtr(bmpData.Scan0.ToInt64() + bmpData.Stride * y);
                System.Runtime.InteropServices.Marshal.Copy(
                    bitmapData, 
                    y * width * 3, 
                    ptr, 
                    width * 3);
            }

            bitmap.UnlockBits(bmpData);
            return bitmap;
        }

        /// <summary>
        /// Tears everything down after the base handler runs: WebSocket service, updater, scanner,
        /// backend client, the three animation and status timers, and both fingerprint icons. Any
        /// exception is logged so closing carries on.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            try
            {
                // The WebSocket service is stopped before it is disposed, and the scanner is
                // released before the timers stop.
                _webSocketService?.Stop();
                _webSocketService?.Dispose();
                _autoUpdater?.StopPeriodicCheck();
                _scanner?.Dispose();
                _backendClient?.Dispose();
                _pulseTimer?.Stop();
                _pulseTimer?.Dispose();
                _spinnerTimer?.Stop();
                _spinnerTimer?.Dispose();
                _deviceCheckTimer?.Stop();
                _deviceCheckTimer?.Dispose();
                _blueFingerprintIcon?.Dispose();
                _redFingerprintIcon?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error during form closing: {ex.Message}");
            }
        }

        /// <summary>
        /// Releases the components container when it exists, then lets the base form dispose its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the base form properties: a 1200×800 client area, font autoscaling and a title.
        /// InitializeComponents later replaces the title and window state.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1200, 800);
            this.Name = "MainForm";
            this.Text = "Monitor de Huellas Dactilares";
            this.ResumeLayout(false);
        }
    }
}
