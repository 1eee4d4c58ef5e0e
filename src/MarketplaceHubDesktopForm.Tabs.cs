/*
 * Builds the form's tab pages: each Build*Tab method fills a given Panel with a docked button
 * strip above a read-only grid (or, for chats, a split list-and-conversation view) and stores the
 * data controls in form fields. Button handlers send fixed or row-derived JSON to relative API
 * paths through TriggerApiPostAsync, or hand off to shared helpers for refreshing, import/export,
 * searching, cloning and chat sending. Handlers that act on a row read cells by position, so they
 * rely on the column order set in the same method. Every Build method adds the filling control to
 * the page before the top or bottom panel, which is what makes the docked layout work.
 */
using System;
using System.Drawing;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MarketplaceHubClient
{
    internal static partial class Program
    {
        internal sealed partial class MarketplaceHubDesktopForm : Form
        {
            /// <summary>
            /// Shared factory behind every grid here: rows are read-only, the user cannot add or
            /// delete rows, and a click selects the whole row, so handlers can take SelectedRows[0]
            /// as "the chosen record". Columns share the width (Fill) rather than sizing to their
            /// content.
            /// </summary>
            private static DataGridView CreateStyledGrid()
            {
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    BackgroundColor = Color.FromArgb(14, 15, 23),
                    ForeColor = Color.FromArgb(244, 244, 246),
                    GridColor = Color.FromArgb(32, 35, 52),
                    EnableHeadersVisualStyles = false,
                    BorderStyle = BorderStyle.None,
                    ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                    RowHeadersVisible = false,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    ReadOnly = true,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                // Fixed 40 px rows and 42 px headers, with resizing of the header height turned
                // off, keep the header at that size whatever its font.
                grid.RowTemplate.Height = 40;
                grid.ColumnHeadersHeight = 42;
                grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
                grid.DefaultCellStyle.Padding = new Padding(8, 3, 8, 3);
                grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(24, 27, 42);
                grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(226, 232, 240);
                // Fonts are given in pixels, not points, so text size does not follow the system
                // DPI scaling of point sizes.
                grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel);
                grid.DefaultCellStyle.BackColor = Color.FromArgb(16, 18, 28);
                grid.DefaultCellStyle.ForeColor = Color.FromArgb(244, 244, 246);
                grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(46, 49, 90);
                grid.DefaultCellStyle.SelectionForeColor = Color.White;
                grid.DefaultCellStyle.Font = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
                // Alternating rows use a slightly lighter colour than DefaultCellStyle, which
                // gives the striped look; the foreground is repeated so striped rows keep the same
                // text colour.
                grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(20, 23, 36);
                grid.AlternatingRowsDefaultCellStyle.ForeColor = Color.FromArgb(244, 244, 246);
                return grid;
            }

            private void BuildShowcaseTab(Panel page)
            {
                var ctlPanel = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(16, 18, 28) };
                var btnToggle = CreateStyledButton("Вкл / Пауза лота", new Point(14, 6), new Size(180, 36), Color.FromArgb(99, 102, 241));
                // Acts only on the first selected row and returns quietly when nothing is
                // selected. Cell 0 is the platform and cell 1 the lot id, matching the column
                // order added below. A null platform falls back to "funpay" and is lower-cased, so
                // "FunPay" is sent as "funpay".
                btnToggle.Click += delegate {
                    if (_gridShowcase.SelectedRows.Count == 0) return;
                    var row = _gridShowcase.SelectedRows[0];
                    string plat = Convert.ToString(row.Cells[0].Value ?? "funpay").ToLowerInvariant();
                    string id = Convert.ToString(row.Cells[1].Value ?? "");
                    // The JSON body is built by string concatenation; for platform "funpay" and id
                    // 123 it reads {"platform":"funpay","item_id":"123","action":"toggle"}. The
                    // third argument is the status text shown with the result.
                    TriggerApiPostAsync("/api/public/mobile/showcase/action", "{\"platform\":\"" + plat + "\",\"item_id\":\"" + id + "\",\"action\":\"toggle\"}", "Статус лота #" + id + " переключен");
                };

                var btnRaise = CreateStyledButton("Поднять лоты FunPay", new Point(202, 6), new Size(185, 36), Color.FromArgb(16, 185, 129));
                btnRaise.Click += delegate {
                    // Needs no selection: the body names the platform and action only, so the
                    // request covers FunPay lots as a whole rather than one row.
                    TriggerApiPostAsync("/api/public/mobile/showcase/action", "{\"platform\":\"funpay\",\"action\":\"raise\"}", "Поднятие лотов FunPay выполнено");
                };

                var btnSync = CreateStyledButton("Синхронизировать с площадками", new Point(395, 6), new Size(245, 36), Color.FromArgb(6, 182, 212));
                btnSync.Click += delegate {
                    TriggerApiPostAsync("/api/public/mobile/showcase/action", "{\"platform\":\"all\",\"action\":\"sync\"}", "Витрина синхронизирована");
                };

                var btnDonors = CreateStyledButton("Скопировать лоты доноров", new Point(648, 6), new Size(215, 36), Color.FromArgb(34, 38, 58));
                btnDonors.Click += delegate {
                    // Opens another tab instead of calling the API. The argument is a tab
                    // position, so reordering the tabs changes which page this button opens.
                    SelectTab(6);
                };

                ctlPanel.Controls.Add(btnToggle);
                ctlPanel.Controls.Add(btnRaise);
                ctlPanel.Controls.Add(btnSync);
                ctlPanel.Controls.Add(btnDonors);

                // The field is assigned here, and the click handlers above read it only when
                // clicked, so they always see this grid.
                _gridShowcase = CreateStyledGrid();
                _gridShowcase.Columns.Add("Platform", "Площадка");
                _gridShowcase.Columns.Add("LotId", "ID лота");
                _gridShowcase.Columns.Add("Title", "Название лота / оффера");
                _gridShowcase.Columns.Add("Price", "Цена");
                _gridShowcase.Columns.Add("Status", "Статус");

                // WinForms docks controls in reverse order of addition: the panel added last takes
                // the top 48 px first, and the grid then fills what is left. Swapping these two
                // lines would let the grid cover the area under the panel.
                page.Controls.Add(_gridShowcase);
                page.Controls.Add(ctlPanel);
            }

            private void BuildOrdersTab(Panel page)
            {
                var ctlPanel = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(16, 18, 28) };
                var btnFulfillSelected = CreateStyledButton("Выдать выбранный заказ в 1 клик", new Point(14, 6), new Size(270, 36), Color.FromArgb(16, 185, 129));
                btnFulfillSelected.Click += delegate {
                    // Cell positions follow the columns added below: 0 is the order id, 1 the
                    // platform (defaults to "funpay", lower-cased) and 2 the buyer name. Empty
                    // cells become empty strings.
                    if (_gridOrders.SelectedRows.Count == 0) return;
                    var row = _gridOrders.SelectedRows[0];
                    string oid = Convert.ToString(row.Cells[0].Value ?? "");
                    string plat = Convert.ToString(row.Cells[1].Value ?? "funpay").ToLowerInvariant();
                    string buyer = Convert.ToString(row.Cells[2].Value ?? "");
                    TriggerApiPostAsync("/api/public/mobile/orders/fulfill", "{\"order_id\":\"" + oid + "\",\"platform\":\"" + plat + "\",\"buyer_username\":\"" + buyer + "\"}", "Заказ #" + oid + " обработан автовыдачей");
                };

                var btnRefresh = CreateStyledButton("Обновить список заказов", new Point(292, 6), new Size(210, 36), Color.FromArgb(99, 102, 241));
                // Refresh reloads hub data rather than only this grid; the warehouse tab's refresh
                // button calls the same method.
                btnRefresh.Click += delegate { RefreshHubDataAsync(); };

                ctlPanel.Controls.Add(btnFulfillSelected);
                ctlPanel.Controls.Add(btnRefresh);

                _gridOrders = CreateStyledGrid();
                _gridOrders.Columns.Add("OrderId", "ID Заказа");
                _gridOrders.Columns.Add("Platform", "Площадка");
                _gridOrders.Columns.Add("Buyer", "Покупатель");
                _gridOrders.Columns.Add("Title", "Товар");
                _gridOrders.Columns.Add("Price", "Сумма");
                _gridOrders.Columns.Add("Status", "Статус выдачи");

                page.Controls.Add(_gridOrders);
                page.Controls.Add(ctlPanel);
            }

            private void BuildWarehouseTab(Panel page)
            {
                var ctlPanel = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(16, 18, 28) };
                var btnRefresh = CreateStyledButton("Обновить остатки склада", new Point(14, 6), new Size(205, 36), Color.FromArgb(16, 185, 129));
                btnRefresh.Click += delegate { RefreshHubDataAsync(); };

                var btnExport = CreateStyledButton("Экспорт склада (Код HUB-...)", new Point(227, 6), new Size(235, 36), Color.FromArgb(99, 102, 241));
                // The warehouse and supplier tabs open the same export and import dialogs, so the
                // two tabs offer the same actions under different labels.
                btnExport.Click += delegate { ExportSuppliersOrWarehouseDialog(); };

                var btnImport = CreateStyledButton("Импорт кода склада / поставщика", new Point(470, 6), new Size(255, 36), Color.FromArgb(6, 182, 212));
                btnImport.Click += delegate { ImportSupplierDialog(); };

                ctlPanel.Controls.Add(btnRefresh);
                ctlPanel.Controls.Add(btnExport);
                ctlPanel.Controls.Add(btnImport);

                _gridWarehouse = CreateStyledGrid();
                _gridWarehouse.Columns.Add("Sku", "Код SKU");
                _gridWarehouse.Columns.Add("Title", "Наименование товара");
                _gridWarehouse.Columns.Add("Category", "Категория");
                // The grid only defines columns; rows come from code that fills _gridWarehouse, so
                // the column order here must match how that code adds values.
                _gridWarehouse.Columns.Add("Stock", "Остаток ключей (шт.)");
                _gridWarehouse.Columns.Add("Price", "Розничная цена (RUB)");

                page.Controls.Add(_gridWarehouse);
                page.Controls.Add(ctlPanel);
            }

            private void BuildChatsTab(Panel page)
            {
                // The list sits in Panel1 and the conversation in Panel2; SplitterDistance sets
                // the starting width of the list side.
                var splitChats = new SplitContainer { Dock = DockStyle.Fill, BackColor = Color.FromArgb(20, 22, 34), SplitterDistance = 390, SplitterWidth = 6 };

                var lblChatsHeader = new Label { Text = "Диалоги покупателей (FunPay & GGSell):", Font = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Color.FromArgb(199, 210, 254), Dock = DockStyle.Top, Height = 32, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };
                // OwnerDrawFixed means the list paints nothing by itself: every row is drawn by
                // the DrawItem handler below at a fixed 32 px height.
                _lstChats = new ListBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(14, 15, 23), ForeColor = Color.White, Font = new Font("Segoe UI", 12.5f, FontStyle.Regular, GraphicsUnit.Pixel), BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 32 };
                _lstChats.DrawItem += delegate (object sender, DrawItemEventArgs e) {
                    // DrawItem can fire with index -1, for example on an empty list, and an
                    // out-of-range index would throw when the list is read, so both cases are
                    // skipped.
                    if (e.Index < 0 || e.Index >= _lstChats.Items.Count) return;
                    bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                    // A selected row is indigo; other rows alternate by index parity. For example,
                    // index 2 is even and gets (18,20,30), and index 3 is odd and gets (24,27,40).
                    Color bg = selected ? Color.FromArgb(79, 70, 229) : (e.Index % 2 == 0 ? Color.FromArgb(18, 20, 30) : Color.FromArgb(24, 27, 40));
                    using (SolidBrush brush = new SolidBrush(bg)) { e.Graphics.FillRectangle(brush, e.Bounds); }
                    // A null item is drawn as empty text instead of failing on ToString.
                    string text = _lstChats.Items[e.Index] != null ? _lstChats.Items[e.Index].ToString() : "";
                    using (SolidBrush textBrush = new SolidBrush(selected ? Color.White : Color.FromArgb(240, 242, 250)))
                    using (Font font = new Font("Segoe UI", 12.5f, FontStyle.Regular, GraphicsUnit.Pixel))
                    {
                        // The font is created for each draw and disposed by the using block. The 8
                        // px and 7 px offsets indent the text and roughly centre 12.5 px text in
                        // the 32 px row.
                        e.Graphics.DrawString(text, font, textBrush, e.Bounds.X + 8, e.Bounds.Y + 7);
                    }
                    e.DrawFocusRectangle();
                };
                // Changing the selection hands control to OnChatSelected, which is where the
                // right-hand panel gets its content.
                _lstChats.SelectedIndexChanged += new EventHandler(this.OnChatSelected);

                // The list is added before its header so that the header docks top first and the
                // list fills the rest.
                splitChats.Panel1.Controls.Add(_lstChats);
                splitChats.Panel1.Controls.Add(lblChatsHeader);

                _lblActiveChatHeader = new Label { Text = "Выберите диалог слева для просмотра переписки и отправки ответа", Font = new Font("Segoe UI", 13f, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Color.FromArgb(199, 210, 254), Dock = DockStyle.Top, Height = 36, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };

                var replyPanel = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(16, 18, 28), Padding = new Padding(8, 6, 8, 6) };
                var btnSendReply = CreateStyledButton("Отправить ответ", new Point(0, 6), new Size(165, 36), Color.FromArgb(99, 102, 241));
                // Docking Right overrides the Location passed to the factory, so the button pins
                // to the right edge of the reply panel.
                btnSendReply.Dock = DockStyle.Right;
                btnSendReply.Click += delegate { SendSelectedChatMessage(); };

                _txtChatReply = new TextBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(24, 26, 38), ForeColor = Color.White, Font = new Font("Segoe UI", 13.5f, FontStyle.Regular, GraphicsUnit.Pixel) };
                // Enter sends the same way the button does. SuppressKeyPress stops the key from
                // reaching the TextBox, which would otherwise beep on a single-line box.
                _txtChatReply.KeyDown += delegate (object s, KeyEventArgs ke) { if (ke.KeyCode == Keys.Return) { ke.SuppressKeyPress = true; SendSelectedChatMessage(); } };

                // The text box is added before the button, so the right-docked button is placed
                // first and the text box fills the remaining width.
                replyPanel.Controls.Add(_txtChatReply);
                replyPanel.Controls.Add(btnSendReply);

                // Read-only, so the conversation can be shown but not edited; replies go only
                // through _txtChatReply.
                _rtbMessages = new RichTextBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 18, 28), ForeColor = Color.White, Font = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel), ReadOnly = true, BorderStyle = BorderStyle.None };

                // Added in fill, bottom, top order, so the header and reply strip are laid out
                // first and the message view takes the space between them.
                splitChats.Panel2.Controls.Add(_rtbMessages);
                splitChats.Panel2.Controls.Add(replyPanel);
                splitChats.Panel2.Controls.Add(_lblActiveChatHeader);

                page.Controls.Add(splitChats);
            }

            private void BuildSuppliersTab(Panel page)
            {
                var ctlPanel = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(16, 18, 28) };
                var btnSync = CreateStyledButton("Синхронизировать прайс-листы API", new Point(14, 6), new Size(255, 36), Color.FromArgb(16, 185, 129));
                // Sends an empty JSON object; the action depends only on the path.
                btnSync.Click += delegate { TriggerApiPostAsync("/api/dashboard/suppliers/sync-catalog", "{}", "Прайс-листы поставщиков синхронизированы со складом"); };

                var btnExportSuppliers = CreateStyledButton("Экспорт поставщиков (HUB-...)", new Point(277, 6), new Size(235, 36), Color.FromArgb(99, 102, 241));
                btnExportSuppliers.Click += delegate { ExportSuppliersOrWarehouseDialog(); };

                var btnImportSuppliers = CreateStyledButton("Импорт поставщика / склада (HUB-...)", new Point(520, 6), new Size(265, 36), Color.FromArgb(6, 182, 212));
                btnImportSuppliers.Click += delegate { ImportSupplierDialog(); };

                ctlPanel.Controls.Add(btnSync);
                ctlPanel.Controls.Add(btnExportSuppliers);
                ctlPanel.Controls.Add(btnImportSuppliers);

                _gridSuppliers = CreateStyledGrid();
                _gridSuppliers.Columns.Add("SupplierId", "ID");
                _gridSuppliers.Columns.Add("Name", "Поставщик");
                _gridSuppliers.Columns.Add("Type", "Тип протокола");
                _gridSuppliers.Columns.Add("Balance", "Баланс");
                _gridSuppliers.Columns.Add("Status", "Статус");
                _gridSuppliers.Columns.Add("TgContact", "Telegram контакт");

                page.Controls.Add(_gridSuppliers);
                page.Controls.Add(ctlPanel);
            }

            private void BuildDonorsTab(Panel page)
            {
                var ctlPanel = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(16, 18, 28) };
                var lblQ = new Label { Text = "Ник / игра:", Font = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Color.FromArgb(199, 210, 254), Location = new Point(14, 15), Size = new Size(82, 22) };
                // The query box starts with "steam", so a search works without typing. Pressing
                // Enter starts the same search as the button, and SuppressKeyPress stops the key
                // from reaching the box.
                _txtDonorQuery = new TextBox { Text = "steam", Location = new Point(98, 12), Size = new Size(210, 28), BackColor = Color.FromArgb(24, 27, 42), ForeColor = Color.White, Font = new Font("Segoe UI", 12.5f, FontStyle.Regular, GraphicsUnit.Pixel) };
                _txtDonorQuery.KeyDown += delegate (object s, KeyEventArgs ke) { if (ke.KeyCode == Keys.Return) { ke.SuppressKeyPress = true; RunDonorSearchAsync(); } };

                _cmbDonorPlatform = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(316, 11), Size = new Size(145, 28) };
                // The dark owner-draw setup is applied before the items are added. DropDownList
                // means the user can only pick one of the three fixed options.
                SetupDarkOwnerDrawComboBox(_cmbDonorPlatform);
                _cmbDonorPlatform.Items.Add("Все (FP + GG)");
                _cmbDonorPlatform.Items.Add("Только FunPay");
                _cmbDonorPlatform.Items.Add("Только GGSell");
                // Index 0, the option covering both platforms, is preselected, so the combo never
                // has an empty selection at startup.
                _cmbDonorPlatform.SelectedIndex = 0;

                var btnSearch = CreateStyledButton("Найти продавцов и лоты", new Point(470, 8), new Size(205, 36), Color.FromArgb(99, 102, 241));
                btnSearch.Click += delegate { RunDonorSearchAsync(); };

                var btnClone = CreateStyledButton("Скопировать выбранный лот в Витрину и Склад", new Point(683, 8), new Size(330, 36), Color.FromArgb(16, 185, 129));
                // Cloning works from the selected row of _gridDonors, so its columns (platform,
                // donor, lot id, title, price, category) define what data is available to copy.
                btnClone.Click += delegate { CloneSelectedDonorLot(); };

                ctlPanel.Controls.Add(lblQ);
                ctlPanel.Controls.Add(_txtDonorQuery);
                ctlPanel.Controls.Add(_cmbDonorPlatform);
                ctlPanel.Controls.Add(btnSearch);
                ctlPanel.Controls.Add(btnClone);

                // The panel is 52 px tall here rather than 48, which leaves room for the text box
                // and combo at y 11–12 beside the 36 px buttons.
                _gridDonors = CreateStyledGrid();
                _gridDonors.Columns.Add("Platform", "Площадка");
                _gridDonors.Columns.Add("Donor", "Продавец");
                _gridDonors.Columns.Add("LotId", "ID Лота");
                _gridDonors.Columns.Add("Title", "Название лота донора");
                _gridDonors.Columns.Add("PriceRub", "Цена (RUB)");
                _gridDonors.Columns.Add("Category", "Категория / Раздел");

                page.Controls.Add(_gridDonors);
                page.Controls.Add(ctlPanel);
            }

            private void BuildPluginsTab(Panel page)
            {
                var ctlPanel = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(16, 18, 28) };
                var btnTestAll = CreateStyledButton("Запустить самодиагностику всех 60 плагинов", new Point(14, 6), new Size(340, 36), Color.FromArgb(99, 102, 241));
                // The body fixes the platform and a buyer name for the test run rather than
                // reading them from a selected row.
                btnTestAll.Click += delegate { TriggerApiPostAsync("/api/dashboard/plugins/test-all", "{\"platform\":\"funpay\",\"buyer_username\":\"desktop_admin\"}", "Пакетный тест всех 60 плагинов выполнен"); };

                var btnToggleAll = CreateStyledButton("Включить безопасные плагины", new Point(362, 6), new Size(235, 36), Color.FromArgb(16, 185, 129));
                // A constant {"enabled":true} body: this button only enables and has no matching
                // disable action on this tab.
                btnToggleAll.Click += delegate { TriggerApiPostAsync("/api/dashboard/plugins/bulk-enable", "{\"enabled\":true}", "Базовые плагины активированы"); };

                ctlPanel.Controls.Add(btnTestAll);
                ctlPanel.Controls.Add(btnToggleAll);

                // The plugin grid has no row handlers here; its buttons act on all plugins at
                // once, so selection does not affect them.
                _gridPlugins = CreateStyledGrid();
                _gridPlugins.Columns.Add("PluginId", "ID Плагина");
                _gridPlugins.Columns.Add("Name", "Название плагина");
                _gridPlugins.Columns.Add("Category", "Категория");
                _gridPlugins.Columns.Add("Status", "Статус");
                _gridPlugins.Columns.Add("Executions", "Выполнений");

                page.Controls.Add(_gridPlugins);
                page.Controls.Add(ctlPanel);
            }
        }
    }
}
