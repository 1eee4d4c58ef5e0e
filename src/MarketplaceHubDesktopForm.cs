/*
 * Builds the hub's dark main window: the constructor normalizes the local hub URL, then BuildUi
 * assembles a top bar, a strip of nine navigation buttons and nine stacked page panels, and
 * SetupSystemTray adds a tray icon with quick actions. Navigation is index-based: button i calls
 * SelectTab(i), which shows page i, hides the rest and recolors the buttons through
 * UpdateNavHighlight, so the label array, _navButtons and _pages must stay the same length and
 * order. Data loading is left to RefreshHubDataAsync, which runs first when the window is shown
 * and then on every 6-second timer tick.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MarketplaceHubClient
{
    internal static partial class Program
    {
        internal sealed partial class MarketplaceHubDesktopForm : Form
        {
            private readonly string _workDir;
            /// <summary>
            /// Base URL of the local backend, stored without trailing slashes so that relative
            /// paths can be appended directly.
            /// </summary>
            private readonly string _localHubUrl;
            /// <summary>
            /// Backend process that Main started before building this form.
            /// </summary>
            private readonly Process _bgProc;
            private readonly JavaScriptSerializer _json;

            /// <summary>
            /// Starts equal to _localHubUrl; the tray menu and the web panel button both build
            /// their URLs from this field, so changing it redirects both.
            /// </summary>
            private string _activeBaseUrl;
            private Panel _topBar;
            private Panel _navBar;
            private Panel _pnlPagesContainer;
            /// <summary>
            /// Nine full-size page panels stacked in one container; page i belongs to navigation
            /// button i, and only the selected page is visible.
            /// </summary>
            private Panel[] _pages;
            private List<Button> _navButtons;
            private int _currentTabIndex = 0;

            private Label _lblConnBadge;
            private Button _btnRefreshTop;
            private Button _btnPhoneApp;
            private Button _btnExtTop;
            private Button _btnWebStudio;

            /// <summary>
            /// Six KPI card slots, allocated in the constructor.
            /// </summary>
            private Panel[] _kpiCards;
            private Label _valProfit, _subProfit;
            private Label _valLots, _subLots;
            private Label _valFunPay, _subFunPay;
            private Label _valGGSell, _subGGSell;
            private Label _valWarehouse, _subWarehouse;
            private Label _valPlugins, _subPlugins;
            private Panel _actionsPanel;
            private Panel _pnlRevenueChart;
            private Panel _pnlRecentOrdersWrap;
            private DataGridView _gridRecentOrders;
            /// <summary>
            /// Chart totals that are kept as fields rather than recomputed.
            /// </summary>
            private double _chartGrossRub;
            private double _chartNetProfitRub;
            private int _chartLotsCount;
            private int _chartWhSkuCount;
            private int _chartOrdersCount;

            private DataGridView _gridShowcase;
            private DataGridView _gridOrders;
            private DataGridView _gridWarehouse;
            private DataGridView _gridSuppliers;
            private DataGridView _gridDonors;
            private DataGridView _gridPlugins;
            private TextBox _txtDonorQuery;
            private ComboBox _cmbDonorPlatform;
            private List<Dictionary<string, object>> _donorLotItems;
            private TextBox _txtEnvFpKey;
            private TextBox _txtEnvFpUa;
            private TextBox _txtEnvGgKey;
            private TextBox _txtEnvGgSellerId;
            private TextBox _txtEnvFpFee;
            private TextBox _txtEnvGgFee;
            private CheckBox _chkEnvAutoRaise;
            private TextBox _txtBrowserCurlRaw;
            private Label _lblEnvSaveStatus;
            private bool _envFieldsLoadedOnce;

            private ListBox _lstChats;
            private RichTextBox _rtbMessages;
            private TextBox _txtChatReply;
            private Label _lblActiveChatHeader;
            private List<Dictionary<string, object>> _chatItems;
            private Dictionary<string, object> _selectedChat;
            /// <summary>
            /// Starts as an empty string rather than null.
            /// </summary>
            private string _lastChatsSignature;

            private Panel _pnlOtaLock;
            private Label _lblOtaTitle;
            private Label _lblOtaDesc;
            private Button _btnOtaUpdate;
            /// <summary>
            /// Together with _lastAppliedOtaVer, which starts empty, this holds the state of the
            /// update lock overlay.
            /// </summary>
            private bool _isOtaLockActive;
            private string _lastAppliedOtaVer;

            private NotifyIcon _trayIcon;
            /// <summary>
            /// Resolves to the Windows Forms timer, because this file imports no other Timer type,
            /// so its Tick handler runs on the UI thread.
            /// </summary>
            private Timer _pollTimer;

            public MarketplaceHubDesktopForm(string workDir, string localHubUrl, Process bgProc)
            {
                _workDir = workDir;
                _localHubUrl = localHubUrl.TrimEnd('/');
                _activeBaseUrl = _localHubUrl;
                _bgProc = bgProc;

                // Double buffering reduces flicker in the custom-painted form.
                DoubleBuffered = true;
                Text = "Marketplace Automation Hub v0.1.6a — Центр управления";
                Size = new Size(1420, 880);
                MinimumSize = new Size(1120, 700);
                StartPosition = FormStartPosition.CenterScreen;
                BackColor = Color.FromArgb(0x09, 0x09, 0x0B);
                ForeColor = Color.FromArgb(0xF4, 0xF4, 0xF6);
                // The size is given in pixels (13 px), not points, so the text does not scale with
                // point-based DPI conversion.
                Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel);
                Icon = CreateAppIcon();

                // 32 * 1024 * 1024 = 33,554,432 characters, which lets large JSON responses
                // deserialize instead of being rejected by the serializer's smaller default limit.
                _json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                _navButtons = new List<Button>();
                _kpiCards = new Panel[6];
                _donorLotItems = new List<Dictionary<string, object>>();
                _chatItems = new List<Dictionary<string, object>>();
                _lastChatsSignature = "";
                _lastAppliedOtaVer = "";

                // The controls must exist before any refresh can fill them, and the tray setup
                // reads the Icon that was assigned above.
                BuildUi();
                SetupSystemTray();

                _pollTimer = new Timer();
                _pollTimer.Interval = 6000;
                _pollTimer.Tick += (_, __) => RefreshHubDataAsync();
                // The timer is started only once the window is shown, so the first refresh happens
                // as soon as the window appears and later refreshes follow every 6000 ms.
                Shown += (_, __) => { RefreshHubDataAsync(); _pollTimer.Start(); };
                FormClosing += OnDesktopFormClosing;
                // The same resize handler is also called once at the end of BuildUi to lay out the
                // initial size.
                this.Resize += OnDesktopFormResize;
            }

            /// <summary>
            /// Paints a 32x32 bitmap with a 45-degree gradient and a bold white "M", then turns it
            /// into an Icon through GetHicon; the tray icon reuses the result.
            /// </summary>
            private static Icon CreateAppIcon()
            {
                var bmp = new Bitmap(32, 32);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var br = new LinearGradientBrush(new Rectangle(0, 0, 32, 32), Color.FromArgb(99, 102, 241), Color.FromArgb(168, 85, 247), 45f))
                    {
                        g.FillRectangle(br, 0, 0, 32, 32);
                    }
                    using (Brush b = new SolidBrush(Color.White))
                    using (var f = new Font("Segoe UI", 13F, FontStyle.Bold))
                    {
                        g.DrawString("M", f, b, 4, 3);
                    }
                }
                return Icon.FromHandle(bmp.GetHicon());
            }

            /// <summary>
            /// Switches the combo to fixed-height owner drawing, so every item, including the edit
            /// area, is painted by the handler below with dark colors and a highlighted background
            /// for the selected entry.
            /// </summary>
            private static void SetupDarkOwnerDrawComboBox(ComboBox cmb)
            {
                cmb.DrawMode = DrawMode.OwnerDrawFixed;
                cmb.ItemHeight = 22;
                cmb.FlatStyle = FlatStyle.Flat;
                cmb.BackColor = Color.FromArgb(0x14, 0x17, 0x24);
                cmb.ForeColor = Color.FromArgb(0xEE, 0xF2, 0xFF);

                cmb.DrawItem += new DrawItemEventHandler(delegate(object sender, DrawItemEventArgs e)
                {
                    // Index is -1 when the box paints with no selected item, and an index outside
                    // the items is skipped so no stale entry is drawn.
                    if (e.Index < 0 || e.Index >= cmb.Items.Count) return;
                    bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                    Color bgCol = selected ? Color.FromArgb(0x4F, 0x46, 0xE5) : Color.FromArgb(0x14, 0x17, 0x24);
                    using (SolidBrush bg = new SolidBrush(bgCol))
                    {
                        e.Graphics.FillRectangle(bg, e.Bounds);
                    }
                    // A null item is drawn as empty text.
                    string text = Convert.ToString(cmb.Items[e.Index]) ?? "";
                    using (SolidBrush txt = new SolidBrush(Color.FromArgb(0xF4, 0xF4, 0xF6)))
                    using (Font f = new Font("Segoe UI", 9F, FontStyle.Bold))
                    {
                        // The 6 px and 3 px offsets inset the text inside the 22 px item height
                        // set above.
                        e.Graphics.DrawString(text, f, txt, e.Bounds.X + 6, e.Bounds.Y + 3);
                    }
                });
            }

            /// <summary>
            /// The two action entries post JSON to the same showcase endpoint and differ only in
            /// platform and action; their third argument is the message passed along for that
            /// action.
            /// </summary>
            private void SetupSystemTray()
            {
                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Items.Add("Развернуть окно приложения", null, delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
                menu.Items.Add("Поднять лоты FunPay", null, delegate { TriggerApiPostAsync("/api/public/mobile/showcase/action", "{\"platform\":\"funpay\",\"action\":\"raise\"}", "Лоты FunPay подняты"); });
                menu.Items.Add("Синхронизировать витрину", null, delegate { TriggerApiPostAsync("/api/public/mobile/showcase/action", "{\"platform\":\"all\",\"action\":\"sync\"}", "Витрина синхронизирована"); });
                menu.Items.Add("Открыть Web-Студию (как на сайте)", null, delegate { OpenDesktopAppWindow(_activeBaseUrl + "/?desktop=1", "", true); });
                menu.Items.Add(new ToolStripSeparator());
                // Close goes through FormClosing, so exiting from the tray runs
                // OnDesktopFormClosing like closing the window does.
                menu.Items.Add("Выход", null, delegate { Close(); });

                _trayIcon = new NotifyIcon();
                _trayIcon.Icon = this.Icon;
                _trayIcon.Text = "Marketplace Automation Hub v0.1.6a (FunPay + GGSell)";
                _trayIcon.ContextMenuStrip = menu;
                _trayIcon.Visible = true;
                // Double-clicking does the same as the first menu entry: show, restore from
                // minimized, then bring to the front.
                _trayIcon.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
            }

            /// <summary>
            /// Positions are absolute pixel coordinates; size-dependent placement is handled by
            /// OnDesktopFormResize, which is called at the end.
            /// </summary>
            private void BuildUi()
            {
                _topBar = new Panel();
                _topBar.Dock = DockStyle.Top;
                _topBar.Height = 64;
                _topBar.BackColor = Color.FromArgb(0x0C, 0x0D, 0x12);
                _topBar.Padding = new Padding(16, 10, 16, 10);

                // Paints a horizontal gradient and a 1 px translucent separator on the last pixel
                // row, at Height - 1 so it stays inside the client area.
                _topBar.Paint += delegate(object s, PaintEventArgs e)
                {
                    using (var br = new LinearGradientBrush(_topBar.ClientRectangle, Color.FromArgb(0x0C, 0x0D, 0x12), Color.FromArgb(0x12, 0x13, 0x1A), 0f))
                    {
                        e.Graphics.FillRectangle(br, _topBar.ClientRectangle);
                    }
                    using (Pen p = new Pen(Color.FromArgb(40, 255, 255, 255), 1f))
                    {
                        e.Graphics.DrawLine(p, 0, _topBar.Height - 1, _topBar.Width, _topBar.Height - 1);
                    }
                };

                Label lblLogo = new Label();
                lblLogo.Text = "HUB";
                lblLogo.Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Pixel);
                lblLogo.ForeColor = Color.White;
                lblLogo.BackColor = Color.FromArgb(99, 102, 241);
                lblLogo.TextAlign = ContentAlignment.MiddleCenter;
                lblLogo.Location = new Point(16, 13);
                lblLogo.Size = new Size(44, 38);

                Label lblTitle = new Label();
                lblTitle.Text = "MarketplaceHub";
                lblTitle.Font = new Font("Segoe UI", 17F, FontStyle.Bold, GraphicsUnit.Pixel);
                lblTitle.ForeColor = Color.White;
                lblTitle.BackColor = Color.Transparent;
                lblTitle.Location = new Point(68, 10);
                lblTitle.Size = new Size(365, 24);

                Label lblSub = new Label();
                lblSub.Text = "Заказы, товары и диалоги — в одном рабочем пространстве";
                lblSub.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Pixel);
                lblSub.ForeColor = Color.FromArgb(165, 180, 252);
                lblSub.BackColor = Color.Transparent;
                lblSub.Location = new Point(68, 34);
                lblSub.Size = new Size(415, 18);

                _lblConnBadge = new Label();
                _lblConnBadge.Text = "ЕДИНАЯ ЭКОСИСТЕМА v0.1.6a";
                _lblConnBadge.Font = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Pixel);
                _lblConnBadge.ForeColor = Color.FromArgb(110, 231, 183);
                _lblConnBadge.BackColor = Color.FromArgb(16, 48, 40);
                _lblConnBadge.TextAlign = ContentAlignment.MiddleCenter;
                _lblConnBadge.Location = new Point(675, 17);
                _lblConnBadge.Size = new Size(235, 30);

                _btnRefreshTop = CreateStyledButton("Обновить", new Point(920, 15), new Size(100, 34), Color.FromArgb(0x1E, 0x22, 0x34));
                _btnRefreshTop.Click += delegate { RefreshHubDataAsync(); };

                _btnPhoneApp = CreateStyledButton("Смартфон-App", new Point(1026, 15), new Size(124, 34), Color.FromArgb(0x10, 0xB9, 0x81));
                // Created hidden; of the two, only _btnPhoneApp is added to the top bar below.
                _btnPhoneApp.Visible = false;
                _btnExtTop = CreateStyledButton("Смартфон QR", new Point(1156, 15), new Size(112, 34), Color.FromArgb(0x06, 0xB6, 0xD4));
                _btnExtTop.Visible = false;

                _btnWebStudio = CreateStyledButton("Веб-панель", new Point(1158, 15), new Size(132, 34), Color.FromArgb(99, 102, 241));
                _btnWebStudio.Click += delegate { OpenDesktopAppWindow(_activeBaseUrl + "/?desktop=1", "", true); };

                _topBar.Controls.Add(lblLogo);
                _topBar.Controls.Add(lblTitle);
                _topBar.Controls.Add(lblSub);
                _topBar.Controls.Add(_lblConnBadge);
                _topBar.Controls.Add(_btnRefreshTop);
                _topBar.Controls.Add(_btnPhoneApp);
                _topBar.Controls.Add(_btnWebStudio);

                _navBar = new Panel();
                _navBar.Dock = DockStyle.Top;
                _navBar.Height = 46;
                _navBar.BackColor = Color.FromArgb(0x11, 0x12, 0x16);
                _navBar.Padding = new Padding(14, 5, 14, 5);

                // Nine labels, matching the nine pages; SelectTab checks bounds against
                // _pages.Length while UpdateNavHighlight loops over _navButtons.Count, so the two
                // counts must agree.
                string[] tabLabels = { "1. Обзор и Касса", "2. Витрина (FP & GG)", "3. Заказы и Выдача", "4. Единый Склад", "5. Живые Чаты CRM", "6. Поставщики B2B", "7. Поиск Доноров", "8. Плагины (60 шт.)", "9. Сайт и Настройки" };
                for (int i = 0; i < tabLabels.Length; i++)
                {
                    // A C# for-loop variable is shared by every iteration; without this copy, each
                    // click handler would see i after the loop ended, which is 9, and SelectTab
                    // would ignore it as out of range.
                    int targetIdx = i;
                    Button btn = new Button();
                    btn.Text = tabLabels[i];
                    // Buttons are spaced 148 px apart and are 144 px wide, leaving a 4 px gap; the
                    // ninth button (i = 8) starts at x = 14 + 1184 = 1198 and ends at 1342.
                    btn.Location = new Point(14 + (i * 148), 5);
                    btn.Size = new Size(144, 36);
                    // Index 0 starts highlighted, to match _currentTabIndex = 0 and page 0 being
                    // the only visible page.
                    btn.BackColor = (i == 0) ? Color.FromArgb(99, 102, 241) : Color.FromArgb(0x16, 0x19, 0x26);
                    btn.ForeColor = (i == 0) ? Color.White : Color.FromArgb(203, 213, 225);
                    btn.FlatStyle = FlatStyle.Flat;
                    btn.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold, GraphicsUnit.Pixel);
                    btn.Cursor = Cursors.Hand;
                    btn.FlatAppearance.BorderColor = (i == 0) ? Color.FromArgb(129, 140, 248) : Color.FromArgb(0x2A, 0x2F, 0x44);
                    btn.Click += delegate { SelectTab(targetIdx); };
                    _navButtons.Add(btn);
                    _navBar.Controls.Add(btn);
                }

                _pnlPagesContainer = new Panel();
                _pnlPagesContainer.Dock = DockStyle.Fill;
                _pnlPagesContainer.BackColor = Color.FromArgb(0x09, 0x0A, 0x0F);
                // The page count is fixed at nine; a new tab needs a new label, a larger array and
                // a matching Build call.
                _pages = new Panel[9];
                for (int pIdx = 0; pIdx < 9; pIdx++)
                {
                    _pages[pIdx] = new Panel();
                    _pages[pIdx].Dock = DockStyle.Fill;
                    _pages[pIdx].BackColor = Color.FromArgb(0x09, 0x0A, 0x0F);
                    _pages[pIdx].Visible = (pIdx == 0);
                    _pnlPagesContainer.Controls.Add(_pages[pIdx]);
                }

                // The order of these calls maps each builder to its page index and therefore to
                // its navigation button.
                BuildOverviewTab(_pages[0]);
                BuildShowcaseTab(_pages[1]);
                BuildOrdersTab(_pages[2]);
                BuildWarehouseTab(_pages[3]);
                BuildChatsTab(_pages[4]);
                BuildSuppliersTab(_pages[5]);
                BuildDonorsTab(_pages[6]);
                BuildPluginsTab(_pages[7]);
                BuildBrowserTab(_pages[8]);

                // Docking is laid out starting from the last-added control, so the top bar takes
                // the very top, the nav bar sits under it and the page container fills the rest;
                // changing the add order changes the stacking.
                this.Controls.Add(_pnlPagesContainer);
                this.Controls.Add(_navBar);
                this.Controls.Add(_topBar);
                // Called with null sender and args, so the handler must not rely on either.
                OnDesktopFormResize(null, null);
            }

            /// <summary>
            /// Repaints every button with the active style or the idle style, so exactly one button
            /// looks active when activeIdx is in range.
            /// </summary>
            private void UpdateNavHighlight(int activeIdx)
            {
                for (int i = 0; i < _navButtons.Count; i++)
                {
                    bool active = (i == activeIdx);
                    _navButtons[i].BackColor = active ? Color.FromArgb(99, 102, 241) : Color.FromArgb(0x16, 0x19, 0x26);
                    _navButtons[i].ForeColor = active ? Color.White : Color.FromArgb(203, 213, 225);
                    _navButtons[i].FlatAppearance.BorderColor = active ? Color.FromArgb(129, 140, 248) : Color.FromArgb(0x2A, 0x2F, 0x44);
                }
            }

            /// <summary>
            /// Indexes outside the page array are ignored; BringToFront keeps the chosen page on
            /// top of its overlapping siblings inside the shared container.
            /// </summary>
            private void SelectTab(int idx)
            {
                if (idx < 0 || idx >= _pages.Length) return;
                _currentTabIndex = idx;
                for (int i = 0; i < _pages.Length; i++)
                {
                    bool show = (i == idx);
                    _pages[i].Visible = show;
                    if (show) _pages[i].BringToFront();
                }
                UpdateNavHighlight(idx);
                // The donor tab loads lazily: a search starts when the tab opens with an empty
                // grid, so it runs again on every visit while a previous search has left no rows.
                if (idx == 6 && _gridDonors != null && _gridDonors.Rows.Count == 0)
                {
                    RunDonorSearchAsync();
                }
            }
        }
    }
}
