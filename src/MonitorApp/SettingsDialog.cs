/*
 * Shows a fixed-size modal settings form with four owner-drawn tabs. They hold backend URL and
 * monitor token entry, live fingerprint reader status with a test-scan button, live WebSocket
 * service status with a client list, and a manual update check. The constructor builds the
 * controls, fills the text boxes and paints the first reader, WebSocket and version state. It then
 * starts two UI timers that re-poll the scanner every half second and the WebSocket service every
 * second until the form closes. Saving exposes the trimmed values through Token and BackendUrl
 * only when both are non-empty. The update check downloads a version file off the UI thread,
 * compares it with the running assembly's version, and can pass a download URL to the updater.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MonitorApp
{
    /// <summary>
    /// Modal form: the caller passes the current values and services, and Token and BackendUrl
    /// carry the saved values after the dialog has returned OK.
    /// </summary>
    public class SettingsDialog : Form
    {
        /// <summary>
        /// Holds the four tabs in the order authentication, reader, WebSocket, update;
        /// TabControl_DrawItem looks pages up by that index order.
        /// </summary>
        private TabControl _tabControl;
        /// <summary>
        /// Token input, shown masked and read and trimmed only by SaveButton_Click.
        /// </summary>
        private TextBox _tokenTextBox;
        private Label _urlLabel;
        private TextBox _urlTextBox;
        private Label _readerStatusLabel;
        private Label _readerNameLabel;
        private Label _readerSerialLabel;
        private Label _readerIdLabel;
        private Label _readerInfoLabel;
        private Button _testButton;
        /// <summary>
        /// UI-thread timer created by StartReaderUpdateTimer; it is not placed in a component
        /// container, so OnFormClosing stops and disposes it explicitly.
        /// </summary>
        private Timer _readerUpdateTimer;
        private Label _wsStatusLabel;
        private Label _wsPortLabel;
        private Label _wsClientCountLabel;
        private ListBox _wsClientsListBox;
        /// <summary>
        /// Second UI timer, created by StartWebSocketUpdateTimer and released in OnFormClosing like
        /// the reader timer.
        /// </summary>
        private Timer _wsUpdateTimer;
        private Label _updateCurrentVersionLabel;
        private Label _updateLatestVersionLabel;
        private Label _updateStatusLabel;
        private Button _updateCheckButton;
        private Label _updateLastCheckLabel;
        private Button _saveButton;
        private Button _cancelButton;
        /// <summary>
        /// Services handed in by the constructor; any may be null, and the status, version and
        /// update-check methods each test for null before using them.
        /// </summary>
        private FingerprintScanner _scanner;
        private WebSocketService _webSocketService;
        private AutoUpdater _autoUpdater;

        /// <summary>
        /// Set only by SaveButton_Click after both fields pass validation; the constructor's
        /// arguments go into the text boxes, not here, so these stay null until a successful save.
        /// </summary>
        public string Token { get; private set; }
        public string BackendUrl { get; private set; }

        // Colores del estilo de la aplicación
        private readonly Color _primaryBlue = Color.FromArgb(33, 150, 243);
        /// <summary>
        /// Palette used across the tabs: green for connected, active or up to date, red for
        /// disconnected, inactive or error, gray for captions.
        /// </summary>
        private readonly Color _successGreen = Color.FromArgb(76, 175, 80);
        private readonly Color _errorRed = Color.FromArgb(244, 67, 54);
        private readonly Color _textGray = Color.FromArgb(96, 125, 139);
        /// <summary>
        /// Form background and unselected-tab fill; the selected tab is painted white against it.
        /// </summary>
        private readonly Color _bgLight = Color.FromArgb(248, 249, 250);

        /// <summary>
        /// Order matters: InitializeComponent sets defaults that InitializeDialog overrides (size
        /// and title), and every control must exist before the text boxes are filled and the status
        /// methods write to labels. The Update calls paint real state at once instead of leaving
        /// placeholder text until the first timer tick.
        /// </summary>
        public SettingsDialog(string currentToken, string currentUrl, FingerprintScanner scanner, WebSocketService webSocketService, AutoUpdater autoUpdater)
        {
            _scanner = scanner;
            _webSocketService = webSocketService;
            _autoUpdater = autoUpdater;
            InitializeComponent();
            InitializeDialog();
            // A null token shows as an empty box, which SaveButton_Click would reject; a null URL
            // falls back to the built-in default address.
            _tokenTextBox.Text = currentToken ?? "";
            _urlTextBox.Text = currentUrl ?? "https://admin.backend.example";
            // Immediate paint before the timers start, because the first tick arrives only after
            // its interval (500 ms for the reader, 1000 ms for the WebSocket).
            UpdateReaderStatus();
            StartReaderUpdateTimer();
            UpdateWebSocketStatus();
            StartWebSocketUpdateTimer();
            // Called once only; no timer refreshes the version label.
            UpdateVersionInfo();
        }

        /// <summary>
        /// Builds the visible layout in absolute pixel positions: the tab control at (20,20) sized
        /// 660x520 and the two buttons on the row at y=560, inside a 700x650 window that can't be
        /// resized, maximized or minimized.
        /// </summary>
        private void InitializeDialog()
        {
            this.Text = "Configuración del Monitor";
            this.Size = new Size(700, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = _bgLight;

            // Cargar icono si existe
            try
            {
                // The icon is looked up next to the executable; a missing file is skipped, and any
                // load error is swallowed by the empty catch so the form keeps its default icon.
                string iconPath = System.IO.Path.Combine(Application.StartupPath, "lannovan_icon.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    this.Icon = new System.Drawing.Icon(iconPath);
                }
            }
            catch { }

            // TabControl principal
            _tabControl = new TabControl
            {
                Location = new Point(20, 20),
                Size = new Size(660, 520),
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                DrawMode = TabDrawMode.OwnerDrawFixed
            };
            // With OwnerDrawFixed the tab control no longer draws its own captions, so this
            // handler is what makes the tab headers show any text.
            _tabControl.DrawItem += TabControl_DrawItem;
            this.Controls.Add(_tabControl);

            // Tab 1: Autenticación
            var authTab = new TabPage("Autenticación");
            authTab.BackColor = Color.White;
            // Each Initialize*Tab call creates its tab's controls and assigns the fields the
            // update methods later write to, so all must run before any Update* call.
            InitializeAuthTab(authTab);
            _tabControl.TabPages.Add(authTab);

            // Tab 2: Lector
            var readerTab = new TabPage("Lector");
            readerTab.BackColor = Color.White;
            InitializeReaderTab(readerTab);
            _tabControl.TabPages.Add(readerTab);

            // Tab 3: WebSocket
            var wsTab = new TabPage("WebSocket");
            wsTab.BackColor = Color.White;
            InitializeWebSocketTab(wsTab);
            _tabControl.TabPages.Add(wsTab);

            // Tab 4: Actualizar
            var updateTab = new TabPage("Actualizar");
            updateTab.BackColor = Color.White;
            InitializeUpdateTab(updateTab);
            _tabControl.TabPages.Add(updateTab);

            // Botones inferiores
            _saveButton = new Button
            {
                Text = "Guardar",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = _primaryBlue,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(500, 560),
                Size = new Size(90, 40),
                Cursor = Cursors.Hand
            };
            // Border removed so the flat button shows only its blue fill.
            _saveButton.FlatAppearance.BorderSize = 0;
            // The save button carries no DialogResult of its own; the form closes only when
            // SaveButton_Click sets DialogResult to OK.
            _saveButton.Click += SaveButton_Click;
            this.Controls.Add(_saveButton);

            // Cancel carries DialogResult.Cancel, so a click closes the modal dialog without
            // running a handler and leaves Token and BackendUrl untouched.
            _cancelButton = new Button
            {
                Text = "Cancelar",
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                ForeColor = _textGray,
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(600, 560),
                Size = new Size(90, 40),
                DialogResult = DialogResult.Cancel,
                Cursor = Cursors.Hand
            };
            _cancelButton.FlatAppearance.BorderSize = 1;
            _cancelButton.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            this.Controls.Add(_cancelButton);

            // Enter runs SaveButton_Click through AcceptButton, and Escape acts like clicking
            // Cancel, returning DialogResult.Cancel.
            this.AcceptButton = _saveButton;
            this.CancelButton = _cancelButton;
        }

        /// <summary>
        /// Paints one tab header per call: background fill, a blue bar along the top edge if the
        /// tab is selected, then the centred caption. e.Index picks which page's caption is drawn.
        /// </summary>
        private void TabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            TabPage page = _tabControl.TabPages[e.Index];
            bool isSelected = e.Index == _tabControl.SelectedIndex;

            // The selected header is filled white, the same as the tab pages, and the others with
            // the light background, so the active tab appears joined to its page.
            using (Brush brush = new SolidBrush(isSelected ? Color.White : _bgLight))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            if (isSelected)
            {
                // A 3-pixel pen drawn along the top edge of the header bounds; the brushes, pen
                // and StringFormat are GDI+ objects, so each using block frees them on every
                // repaint.
                using (Pen pen = new Pen(_primaryBlue, 3))
                {
                    e.Graphics.DrawLine(pen, e.Bounds.Left, e.Bounds.Top, e.Bounds.Right, e.Bounds.Top);
                }
            }

            using (Brush textBrush = new SolidBrush(isSelected ? _primaryBlue : _textGray))
            {
                using (StringFormat sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                })
                {
                    // Caption uses the tab control's 11-point font, centred horizontally and
                    // vertically inside the header bounds.
                    e.Graphics.DrawString(page.Text, _tabControl.Font, textBrush, e.Bounds, sf);
                }
            }
        }

        /// <summary>
        /// Lays out the authentication tab top to bottom with a running y offset: URL label at 30,
        /// its box at 60, token label at 120, token box at 150 and info text at 200. Inserting a
        /// control means adjusting the increments below it.
        /// </summary>
        private void InitializeAuthTab(TabPage tab)
        {
            int yPos = 30;

            // URL Label
            _urlLabel = new Label
            {
                Text = "URL del Backend:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_urlLabel);
            yPos += 30;

            // URL TextBox
            _urlTextBox = new TextBox
            {
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                Location = new Point(30, yPos),
                Size = new Size(600, 30),
                BorderStyle = BorderStyle.FixedSingle
            };
            tab.Controls.Add(_urlTextBox);
            yPos += 60;

            // Token Label
            var tokenLabel = new Label
            {
                Text = "Token de Monitor (LANNOVAN_MON_...):",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(tokenLabel);
            yPos += 30;

            // Token TextBox
            _tokenTextBox = new TextBox
            {
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                Location = new Point(30, yPos),
                Size = new Size(600, 30),
                BorderStyle = BorderStyle.FixedSingle,
                PasswordChar = '*'
            };
            // PasswordChar only masks the token on screen; Text still returns the real value that
            // SaveButton_Click reads.
            tab.Controls.Add(_tokenTextBox);
            yPos += 50;

            // Info text
            var infoLabel = new Label
            {
                Text = "El token de monitor se utiliza para autenticar este terminal con el backend.\n" +
                       "Presione F5 en cualquier momento para abrir esta ventana.",
                Font = new Font("Segoe UI", 9F, FontStyle.Italic),
                ForeColor = Color.FromArgb(150, 150, 150),
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 60),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(infoLabel);
        }

        /// <summary>
        /// Builds the reader tab. Its labels start in the disconnected look (red status, Ninguno,
        /// N/A), matching what UpdateReaderStatus writes when no scanner is initialized.
        /// </summary>
        private void InitializeReaderTab(TabPage tab)
        {
            int yPos = 20;

            // Estado del lector
            var statusLabelTitle = new Label
            {
                Text = "Estado del Lector:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(statusLabelTitle);
            yPos += 30;

            _readerStatusLabel = new Label
            {
                Text = "●  Desconectado",
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                ForeColor = _errorRed,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_readerStatusLabel);
            yPos += 40;

            // Información del lector
            var readerNameTitle = new Label
            {
                Text = "Dispositivo:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(readerNameTitle);
            yPos += 25;

            _readerNameLabel = new Label
            {
                Text = "Ninguno",
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = _textGray,
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 25),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_readerNameLabel);
            yPos += 35;

            // Serie del lector
            var serialTitle = new Label
            {
                Text = "Número de Serie:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(serialTitle);
            yPos += 25;

            _readerSerialLabel = new Label
            {
                Text = "N/A",
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = _textGray,
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 25),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_readerSerialLabel);
            yPos += 35;

            // Device ID
            var idTitle = new Label
            {
                Text = "ID del Dispositivo:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(idTitle);
            yPos += 25;

            _readerIdLabel = new Label
            {
                Text = "N/A",
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = _textGray,
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 25),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_readerIdLabel);
            yPos += 40;

            // Info label
            _readerInfoLabel = new Label
            {
                Text = "El lector se conecta y desconecta automáticamente.\nNo es necesario reiniciar la aplicación.",
                Font = new Font("Segoe UI", 9F, FontStyle.Italic),
                ForeColor = Color.FromArgb(150, 150, 150),
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 35),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_readerInfoLabel);
            yPos += 50;

            // Separador
            var separator1 = new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                Height = 2,
                Location = new Point(30, yPos),
                Size = new Size(600, 2)
            };
            // A Fixed3D label 2 pixels high serves as a horizontal rule between the device details
            // and the test section.
            tab.Controls.Add(separator1);
            yPos += 15;

            // Botón de prueba
            var testGroupLabel = new Label
            {
                Text = "Prueba de Escaneo:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(testGroupLabel);
            yPos += 30;

            // The test button starts disabled, and UpdateReaderStatus is the only code that
            // enables it, only while a scanner is present and reports IsInitialized; this keeps
            // TestButton_Click from being reached with a null scanner.
            _testButton = new Button
            {
                Text = "Probar Huella",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = _primaryBlue,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(30, yPos),
                Size = new Size(150, 35),
                Cursor = Cursors.Hand,
                Enabled = false
            };
            _testButton.FlatAppearance.BorderSize = 0;
            _testButton.Click += TestButton_Click;
            tab.Controls.Add(_testButton);
        }

        /// <summary>
        /// Polls the scanner twice a second; a Windows Forms timer ticks through the message loop
        /// on the UI thread, so the handler can write to the labels directly.
        /// </summary>
        private void StartReaderUpdateTimer()
        {
            _readerUpdateTimer = new Timer();
            _readerUpdateTimer.Interval = 500;
            _readerUpdateTimer.Tick += (s, e) => UpdateReaderStatus();
            _readerUpdateTimer.Start();
        }

        /// <summary>
        /// Mirrors the scanner state onto the tab on every tick. Both branches overwrite all five
        /// controls, so no device details from an earlier connection remain after a disconnect.
        /// With no scanner at all it returns before touching anything, leaving the initial
        /// disconnected look and the disabled test button.
        /// </summary>
        private void UpdateReaderStatus()
        {
            if (_scanner == null) return;

            if (_scanner.IsInitialized)
            {
                _readerStatusLabel.Text = "●  Conectado";
                _readerStatusLabel.ForeColor = _successGreen;
                // Name, serial and ID are re-read on each tick, so changes appear within one 500
                // ms interval.
                _readerNameLabel.Text = _scanner.ReaderName;
                _readerSerialLabel.Text = _scanner.ReaderSerialNumber;
                _readerIdLabel.Text = _scanner.ReaderID;
                _testButton.Enabled = true;
            }
            else
            {
                _readerStatusLabel.Text = "●  Desconectado";
                _readerStatusLabel.ForeColor = _errorRed;
                _readerNameLabel.Text = "Ninguno";
                _readerSerialLabel.Text = "N/A";
                _readerIdLabel.Text = "N/A";
                _testButton.Enabled = false;
            }
        }

        /// <summary>
        /// Check-in processing is switched off while the modal test dialog runs and set back to
        /// true after it closes; ShowDialog blocks here until then, and the using block disposes
        /// the test dialog.
        /// </summary>
        private void TestButton_Click(object sender, EventArgs e)
        {
            _scanner.ProcessCheckIns = false;
            using (var testDialog = new TestScanDialog(_scanner))
            {
                testDialog.ShowDialog(this);
            }
            _scanner.ProcessCheckIns = true;
        }

        /// <summary>
        /// Validates and commits the two fields. Both are trimmed first, so text made only of
        /// spaces counts as empty. Either empty field shows a warning and sets DialogResult to
        /// None, which keeps the modal dialog open for correction. The token is checked first, so
        /// with both empty only the token warning appears. Any non-empty text is accepted as the
        /// URL.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            string token = _tokenTextBox.Text.Trim();
            string url = _urlTextBox.Text.Trim();

            if (string.IsNullOrEmpty(token))
            {
                MessageBox.Show("Por favor ingrese un token válido.", "Token Requerido", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.DialogResult = DialogResult.None;
                return;
            }

            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show("Por favor ingrese una URL válida.", "URL Requerida", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.DialogResult = DialogResult.None;
                return;
            }

            // Assigned only after both checks pass, so a rejected attempt leaves the properties as
            // they were.
            Token = token;
            BackendUrl = url;
            // OK se fija solo cuando la validación pasa, así el diálogo sigue abierto tras un error
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Builds the WebSocket tab with the same running-y layout. The status, port and count
        /// labels start in the stopped state that UpdateWebSocketStatus writes when the service is
        /// not running.
        /// </summary>
        private void InitializeWebSocketTab(TabPage tab)
        {
            int yPos = 20;

            // WebSocket status
            var wsTitleLabel = new Label
            {
                Text = "Estado del WebSocket:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(wsTitleLabel);
            yPos += 30;

            _wsStatusLabel = new Label
            {
                Text = "●  Inactivo",
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                ForeColor = _errorRed,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_wsStatusLabel);
            yPos += 40;

            // Port info
            var portTitleLabel = new Label
            {
                Text = "Puerto:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(portTitleLabel);
            yPos += 25;

            _wsPortLabel = new Label
            {
                Text = "N/A",
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = _textGray,
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 25),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_wsPortLabel);
            yPos += 35;

            // Client count
            var clientCountTitleLabel = new Label
            {
                Text = "Clientes Conectados:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(clientCountTitleLabel);
            yPos += 25;

            _wsClientCountLabel = new Label
            {
                Text = "0",
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = _textGray,
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 25),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_wsClientCountLabel);
            yPos += 35;

            // Connected clients list
            var clientsTitleLabel = new Label
            {
                Text = "Lista de Clientes:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(clientsTitleLabel);
            yPos += 25;

            // Entries are the objects GetConnectedClients returns, shown through their ToString
            // text.
            _wsClientsListBox = new ListBox
            {
                Font = new Font("Consolas", 9F, FontStyle.Regular),
                Location = new Point(30, yPos),
                Size = new Size(600, 150),
                BorderStyle = BorderStyle.FixedSingle
            };
            tab.Controls.Add(_wsClientsListBox);
            // 160 covers the list's 150-pixel height plus a 10-pixel gap before the info text.
            yPos += 160;

            // Info label
            var infoLabel = new Label
            {
                Text = "El servicio WebSocket permite que aplicaciones web se conecten\n" +
                       "y reciban datos de huellas en tiempo real para compatibilidad.",
                Font = new Font("Segoe UI", 9F, FontStyle.Italic),
                ForeColor = Color.FromArgb(150, 150, 150),
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 40),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(infoLabel);
        }

        /// <summary>
        /// Polls the WebSocket service once a second, half as often as the reader timer.
        /// </summary>
        private void StartWebSocketUpdateTimer()
        {
            _wsUpdateTimer = new Timer();
            _wsUpdateTimer.Interval = 1000;
            _wsUpdateTimer.Tick += (s, e) => UpdateWebSocketStatus();
            _wsUpdateTimer.Start();
        }

        /// <summary>
        /// Rewrites the status, port, count and client list from the service on each tick. While it
        /// is running, the list is cleared and refilled, with a placeholder line when there are no
        /// clients. When it is stopped, every field is reset and the list holds a single
        /// stopped-service line. A null service returns at once.
        /// </summary>
        private void UpdateWebSocketStatus()
        {
            if (_webSocketService == null) return;

            if (_webSocketService.IsRunning)
            {
                _wsStatusLabel.Text = "●  Activo";
                _wsStatusLabel.ForeColor = _successGreen;
                _wsPortLabel.Text = _webSocketService.Port.ToString();
                
                int clientCount = _webSocketService.ClientCount;
                _wsClientCountLabel.Text = clientCount.ToString();

                // Update clients list
                var clients = _webSocketService.GetConnectedClients();
                // Clearing before refilling keeps the list from gaining a full extra copy of the
                // clients on every tick.
                _wsClientsListBox.Items.Clear();
                
                if (clients.Count > 0)
                {
                    foreach (var client in clients)
                    {
                        _wsClientsListBox.Items.Add(client);
                    }
                }
                else
                {
                    // The placeholder is an item in the same list, so the list's item count isn't
                    // the client count; the count label carries that figure.
                    _wsClientsListBox.Items.Add("(Sin clientes conectados)");
                }
            }
            else
            {
                _wsStatusLabel.Text = "●  Inactivo";
                _wsStatusLabel.ForeColor = _errorRed;
                _wsPortLabel.Text = "N/A";
                _wsClientCountLabel.Text = "0";
                _wsClientsListBox.Items.Clear();
                _wsClientsListBox.Items.Add("(Servicio no está corriendo)");
            }
        }

        /// <summary>
        /// Builds the update tab. UpdateVersionInfo fills the current version, and
        /// UpdateCheckButton_Click fills the latest version, status and last-check time; the tab
        /// also holds the manual check button.
        /// </summary>
        private void InitializeUpdateTab(TabPage tab)
        {
            int yPos = 20;

            // Título
            var versionTitle = new Label
            {
                Text = "Versión Actual:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(versionTitle);
            yPos += 30;

            // Versión actual
            _updateCurrentVersionLabel = new Label
            {
                Text = "Cargando...",
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                ForeColor = _primaryBlue,
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 25),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_updateCurrentVersionLabel);
            yPos += 40;

            // Última versión disponible
            var latestTitle = new Label
            {
                Text = "Última Versión Disponible:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(latestTitle);
            yPos += 30;

            _updateLatestVersionLabel = new Label
            {
                Text = "No verificada",
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                ForeColor = _textGray,
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 25),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_updateLatestVersionLabel);
            yPos += 40;

            // Estado
            var statusTitle = new Label
            {
                Text = "Estado:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = _textGray,
                AutoSize = true,
                Location = new Point(30, yPos),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(statusTitle);
            yPos += 30;

            _updateStatusLabel = new Label
            {
                Text = "La aplicación verifica actualizaciones cada 10 minutos",
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = _textGray,
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 50),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_updateStatusLabel);
            yPos += 60;

            // Última verificación
            _updateLastCheckLabel = new Label
            {
                Text = "Última verificación: Nunca",
                Font = new Font("Segoe UI", 9F, FontStyle.Italic),
                ForeColor = Color.FromArgb(150, 150, 150),
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 25),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(_updateLastCheckLabel);
            yPos += 35;

            // Botón verificar actualizaciones
            _updateCheckButton = new Button
            {
                Text = "Verificar Actualizaciones Ahora",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = _primaryBlue,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(30, yPos),
                Size = new Size(250, 40),
                Cursor = Cursors.Hand
            };
            _updateCheckButton.FlatAppearance.BorderSize = 0;
            // The handler is async, so a click runs the network check without freezing the form.
            // It disables the button while the check runs, so overlapping checks can't start.
            _updateCheckButton.Click += UpdateCheckButton_Click;
            tab.Controls.Add(_updateCheckButton);
            yPos += 60;

            // Info
            var infoLabel = new Label
            {
                Text = "La aplicación se actualiza automáticamente cuando hay una nueva versión disponible.\n" +
                       "Las actualizaciones se descargan e instalan con tu confirmación.",
                Font = new Font("Segoe UI", 9F, FontStyle.Italic),
                ForeColor = Color.FromArgb(150, 150, 150),
                AutoSize = false,
                Location = new Point(30, yPos),
                Size = new Size(600, 50),
                BackColor = Color.Transparent
            };
            tab.Controls.Add(infoLabel);
        }

        private void UpdateVersionInfo()
        {
            if (_autoUpdater == null) return;

            try
            {
                // Mostrar versión actual desde el assembly
                System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Same four-part format that UpdateCheckButton_Click builds and parses for the
                // comparison.
                string versionString = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
                _updateCurrentVersionLabel.Text = $"v{versionString}";
                _updateCurrentVersionLabel.ForeColor = _primaryBlue;
            }
            catch (Exception ex)
            {
                _updateCurrentVersionLabel.Text = "Error al obtener versión";
                _updateCurrentVersionLabel.ForeColor = _errorRed;
                Logger.Error($"Error getting version: {ex.Message}");
            }
        }

        /// <summary>
        /// Manual update check. The button is disabled and relabelled, the download and parse run
        /// on a thread-pool thread through Task.Run, and after the await the code resumes on the UI
        /// thread to update labels and show message boxes. The captured locals updateFound and
        /// latestVersion carry the result out of the lambda. The finally block restores the button
        /// on every path.
        /// </summary>
        private async void UpdateCheckButton_Click(object sender, EventArgs e)
        {
            if (_autoUpdater == null)
            {
                MessageBox.Show("El sistema de actualización no está disponible.", 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _updateCheckButton.Enabled = false;
            _updateCheckButton.Text = "Verificando...";
            _updateStatusLabel.Text = "Conectando al servidor de actualizaciones...";
            _updateStatusLabel.ForeColor = _primaryBlue;

            // Defaults mean failure: unless the background step parses a version, the UI below
            // takes the error branch.
            bool updateFound = false;
            string latestVersion = "Error";

            try
            {
                // Ejecutar en un thread diferente para no bloquear la UI
                await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        using (System.Net.WebClient client = new System.Net.WebClient())
                        {
                            // The base address is the UpdateBaseUrl app setting, or a built-in
                            // default when that setting is absent, with /version.xml appended; the
                            // download URL further down uses the same base.
                            string xmlContent = client.DownloadString((System.Configuration.ConfigurationManager.AppSettings["UpdateBaseUrl"] ?? "https://updates.backend.example") + "/version.xml");
                            
                            // Parsear versión del XML
                            string versionStart = "<version>";
                            string versionEnd = "</version>";
                            int startIndex = xmlContent.IndexOf(versionStart);
                            int endIndex = xmlContent.IndexOf(versionEnd);

                            if (startIndex >= 0 && endIndex > startIndex)
                            {
                                startIndex += versionStart.Length;
                                latestVersion = xmlContent.Substring(startIndex, endIndex - startIndex).Trim();

                                // Obtener versión actual
                                System.Version currentVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                                string currentVersion = $"{currentVer.Major}.{currentVer.Minor}.{currentVer.Build}.{currentVer.Revision}";

                                // Comparar versiones
                                System.Version latestVer = new System.Version(latestVersion);
                                System.Version curVer = new System.Version(currentVersion);
                                updateFound = latestVer > curVer;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The reset matters because latestVersion may already hold the parsed text
                        // when the Version constructor threw; without it the UI would show that
                        // text as a valid latest version.
                        Logger.Error($"Error checking for updates: {ex.Message}");
                        latestVersion = "Error";
                    }
                });

                // Actualizar UI
                _updateLastCheckLabel.Text = $"Última verificación: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                _updateLatestVersionLabel.Text = latestVersion != "Error" ? $"v{latestVersion}" : "No disponible";

                // "Error" is checked first, then a newer remote version; an equal or older remote
                // version falls through to the up-to-date branch.
                if (latestVersion == "Error")
                {
                    _updateLatestVersionLabel.ForeColor = _errorRed;
                    _updateStatusLabel.Text = "❌ Error al verificar actualizaciones. Verifica tu conexión a internet.";
                    _updateStatusLabel.ForeColor = _errorRed;
                    MessageBox.Show("No se pudo conectar al servidor de actualizaciones.\nVerifica tu conexión a internet.", 
                        "Error de Conexión", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (updateFound)
                {
                    _updateLatestVersionLabel.ForeColor = _successGreen;
                    _updateStatusLabel.Text = $"✅ ¡Nueva versión disponible! v{latestVersion}";
                    _updateStatusLabel.ForeColor = _successGreen;
                    
                    var result = MessageBox.Show(
                        $"Hay una nueva versión disponible: {latestVersion}\n\n" +
                        "¿Desea descargar e instalar la actualización ahora?",
                        "Actualización Disponible",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    // Only a Yes passes anything to the updater: a URL of the base address plus a
                    // file name built from the latest version ending in .zip, together with the
                    // version. No leaves only the labels changed.
                    if (result == DialogResult.Yes)
                    {
                        string downloadUrl = $"{System.Configuration.ConfigurationManager.AppSettings["UpdateBaseUrl"] ?? "https://updates.backend.example"}/LorsaRel-{latestVersion}.zip";
                        _autoUpdater.DownloadAndInstallUpdate(downloadUrl, latestVersion);
                    }
                }
                else
                {
                    _updateLatestVersionLabel.ForeColor = _successGreen;
                    _updateStatusLabel.Text = $"✅ Tienes la última versión instalada";
                    _updateStatusLabel.ForeColor = _successGreen;
                    MessageBox.Show("Ya tienes la última versión de LorsaRel instalada.", 
                        "Actualizado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // The lambda catches its own errors, so this catch handles failures after the
                // await, such as from the updater call. The status label turns red, but the
                // latest-version label keeps what was already written.
                _updateStatusLabel.Text = "❌ Error al verificar actualizaciones";
                _updateStatusLabel.ForeColor = _errorRed;
                Logger.Error($"Error in update check: {ex.Message}");
                MessageBox.Show($"Error al verificar actualizaciones: {ex.Message}", 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Re-enables and relabels the button on every path, so another check can be
                // started after success, failure or a dialog.
                _updateCheckButton.Enabled = true;
                _updateCheckButton.Text = "Verificar Actualizaciones Ahora";
            }
        }


        /// <summary>
        /// The timers are stopped and disposed before the base close runs. They are not held in a
        /// component container, so without this they would keep ticking and writing to the labels
        /// of a closed form.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _readerUpdateTimer?.Stop();
            _readerUpdateTimer?.Dispose();
            _wsUpdateTimer?.Stop();
            _wsUpdateTimer?.Dispose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Disposes the components container when disposing is true and it exists, then lets the
        /// base form release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Sets defaults (client size 650x320, title) that InitializeDialog overwrites right after
        /// in the constructor, so the window ends up at the 700x650 outer size set there.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // SettingsDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(650, 320);
            this.Name = "SettingsDialog";
            this.Text = "Configuración";
            this.ResumeLayout(false);
        }
    }
}
