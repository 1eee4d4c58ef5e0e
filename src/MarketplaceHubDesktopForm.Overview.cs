using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MarketplaceHubClient
{
    internal static partial class Program
    {
        internal sealed partial class MarketplaceHubDesktopForm : Form
        {
            private static Button CreateStyledButton(string text, Point location, Size size, Color backColor)
            {
                Button btn = new Button();
                btn.Text = text;
                btn.Location = location;
                btn.Size = size;
                btn.BackColor = backColor;
                btn.ForeColor = Color.White;
                btn.FlatStyle = FlatStyle.Flat;
                btn.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold, GraphicsUnit.Pixel);
                btn.Cursor = Cursors.Hand;
                btn.FlatAppearance.BorderColor = ControlPaint.Light(backColor);
                return btn;
            }

            private void BuildOverviewTab(Panel page)
            {
                string[] titles = { "ЧИСТАЯ ПРИБЫЛЬ", "ЛОТЫ НА ВИТРИНЕ", "FUNPAY", "GGSELL", "ЕДИНЫЙ СКЛАД", "ПЛАГИНЫ" };
                Color[] accents = { Color.FromArgb(16, 185, 129), Color.FromArgb(99, 102, 241), Color.FromArgb(6, 182, 212), Color.FromArgb(168, 85, 247), Color.FromArgb(245, 158, 11), Color.FromArgb(129, 140, 248) };
                Label[] values = new Label[titles.Length];
                Label[] subs = new Label[titles.Length];
                for (int i = 0; i < titles.Length; i++)
                {
                    Panel card = new Panel();
                    card.BackColor = Color.FromArgb(18, 20, 32);
                    card.BorderStyle = BorderStyle.FixedSingle;
                    Panel accent = new Panel { Dock = DockStyle.Left, Width = 4, BackColor = accents[i] };
                    Label title = new Label { Text = titles[i], Font = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Color.FromArgb(161, 161, 170), Location = new Point(16, 10), Size = new Size(400, 18) };
                    values[i] = new Label { Text = "—", Font = new Font("Segoe UI", 22F, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Color.White, Location = new Point(16, 30), Size = new Size(400, 32) };
                    subs[i] = new Label { Text = "Ожидание данных сервера...", Font = new Font("Segoe UI", 11.5F, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Color.FromArgb(165, 180, 252), Location = new Point(16, 66), Size = new Size(400, 20) };
                    card.Controls.Add(accent);
                    card.Controls.Add(title);
                    card.Controls.Add(values[i]);
                    card.Controls.Add(subs[i]);
                    _kpiCards[i] = card;
                    page.Controls.Add(card);
                }
                _valProfit = values[0]; _subProfit = subs[0];
                _valLots = values[1]; _subLots = subs[1];
                _valFunPay = values[2]; _subFunPay = subs[2];
                _valGGSell = values[3]; _subGGSell = subs[3];
                _valWarehouse = values[4]; _subWarehouse = subs[4];
                _valPlugins = values[5]; _subPlugins = subs[5];

                _actionsPanel = new Panel { BackColor = Color.FromArgb(16, 18, 28) };
                Button btnRefresh = CreateStyledButton("Обновить данные", new Point(10, 6), new Size(170, 36), Color.FromArgb(0x1E, 0x22, 0x34));
                btnRefresh.Click += delegate { RefreshHubDataAsync(); };
                Button btnRaise = CreateStyledButton("Поднять лоты FunPay", new Point(188, 6), new Size(185, 36), Color.FromArgb(16, 185, 129));
                btnRaise.Click += delegate { TriggerApiPostAsync("/api/public/mobile/showcase/action", "{\"platform\":\"funpay\",\"action\":\"raise\"}", "Лоты FunPay подняты"); };
                Button btnSync = CreateStyledButton("Синхронизировать витрину", new Point(381, 6), new Size(220, 36), Color.FromArgb(6, 182, 212));
                btnSync.Click += delegate { TriggerApiPostAsync("/api/public/mobile/showcase/action", "{\"platform\":\"all\",\"action\":\"sync\"}", "Витрина синхронизирована"); };
                Button btnSuppliers = CreateStyledButton("Синхронизировать прайс-листы", new Point(609, 6), new Size(235, 36), Color.FromArgb(99, 102, 241));
                btnSuppliers.Click += delegate { TriggerApiPostAsync("/api/dashboard/suppliers/sync-catalog", "{}", "Прайс-листы поставщиков синхронизированы со складом"); };
                Button btnWeb = CreateStyledButton("Открыть веб-панель", new Point(852, 6), new Size(180, 36), Color.FromArgb(34, 38, 58));
                btnWeb.Click += delegate { OpenDesktopAppWindow(_activeBaseUrl + "/?desktop=1", "", true); };
                _actionsPanel.Controls.Add(btnRefresh);
                _actionsPanel.Controls.Add(btnRaise);
                _actionsPanel.Controls.Add(btnSync);
                _actionsPanel.Controls.Add(btnSuppliers);
                _actionsPanel.Controls.Add(btnWeb);

                _pnlRevenueChart = new Panel { BackColor = Color.FromArgb(14, 15, 23), BorderStyle = BorderStyle.FixedSingle };
                _pnlRevenueChart.Paint += OnRevenueChartPaint;

                _pnlRecentOrdersWrap = new Panel { BackColor = Color.FromArgb(14, 15, 23), BorderStyle = BorderStyle.FixedSingle };
                Label lblRecent = new Label { Text = "Последние заказы FunPay и GGSell:", Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Color.FromArgb(199, 210, 254), Dock = DockStyle.Top, Height = 32, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };
                _gridRecentOrders = CreateStyledGrid();
                _gridRecentOrders.Columns.Add("OrderId", "ID Заказа");
                _gridRecentOrders.Columns.Add("Platform", "Площадка");
                _gridRecentOrders.Columns.Add("Buyer", "Покупатель");
                _gridRecentOrders.Columns.Add("Title", "Товар");
                _gridRecentOrders.Columns.Add("Price", "Сумма");
                _gridRecentOrders.Columns.Add("Status", "Статус выдачи");
                _pnlRecentOrdersWrap.Controls.Add(_gridRecentOrders);
                _pnlRecentOrdersWrap.Controls.Add(lblRecent);

                page.Controls.Add(_actionsPanel);
                page.Controls.Add(_pnlRevenueChart);
                page.Controls.Add(_pnlRecentOrdersWrap);
            }

            private void OnRevenueChartPaint(object sender, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Rectangle area = _pnlRevenueChart.ClientRectangle;
                string[] names = { "Оборот, ₽", "Прибыль, ₽", "Лоты", "SKU склада", "Заказы" };
                double[] values = { _chartGrossRub, _chartNetProfitRub, _chartLotsCount, _chartWhSkuCount, _chartOrdersCount };
                Color[] colors = { Color.FromArgb(99, 102, 241), Color.FromArgb(16, 185, 129), Color.FromArgb(6, 182, 212), Color.FromArgb(245, 158, 11), Color.FromArgb(168, 85, 247) };
                double moneyMax = Math.Max(1, Math.Max(values[0], values[1]));
                double countMax = Math.Max(1, Math.Max(values[2], Math.Max(values[3], values[4])));

                using (Font titleFont = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Pixel))
                using (Font font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Pixel))
                using (Brush titleBrush = new SolidBrush(Color.FromArgb(199, 210, 254)))
                using (Brush textBrush = new SolidBrush(Color.FromArgb(203, 213, 225)))
                {
                    g.DrawString("Касса и показатели магазина", titleFont, titleBrush, 12, 8);
                    int slot = Math.Max((area.Width - 24) / values.Length, 1);
                    int baseY = area.Height - 28;
                    int maxBar = Math.Max(baseY - 56, 10);
                    for (int i = 0; i < values.Length; i++)
                    {
                        double scale = i < 2 ? moneyMax : countMax;
                        int h = (int)(Math.Max(values[i], 0) / scale * maxBar);
                        int x = 12 + i * slot + slot / 5;
                        int w = Math.Max(slot * 3 / 5, 4);
                        using (Brush bar = new SolidBrush(colors[i]))
                        {
                            g.FillRectangle(bar, x, baseY - h, w, h);
                        }
                        g.DrawString(values[i].ToString("0", CultureInfo.InvariantCulture), font, textBrush, x, baseY - h - 18);
                        g.DrawString(names[i], font, textBrush, x - slot / 5, baseY + 6);
                    }
                }
            }

            private void OnDesktopFormResize(object sender, EventArgs e)
            {
                if (_pnlOtaLock != null && _pnlOtaLock.Controls.Count > 0)
                {
                    Control box = _pnlOtaLock.Controls[0];
                    box.Location = new Point(Math.Max((_pnlOtaLock.ClientSize.Width - box.Width) / 2, 0), Math.Max((_pnlOtaLock.ClientSize.Height - box.Height) / 2, 0));
                }
                if (_kpiCards == null || _kpiCards[5] == null || _actionsPanel == null || _pnlRevenueChart == null || _pnlRecentOrdersWrap == null || _topBar == null || _navBar == null)
                {
                    return;
                }

                int width = Math.Max(ClientSize.Width, MinimumSize.Width - 16) - 36;
                int height = Math.Max(ClientSize.Height, MinimumSize.Height - 40) - _topBar.Height - _navBar.Height;
                int cardWidth = (width - 28) / 3;
                for (int i = 0; i < _kpiCards.Length; i++)
                {
                    _kpiCards[i].SetBounds(18 + (i % 3) * (cardWidth + 14), 16 + (i / 3) * 108, cardWidth, 96);
                }
                _actionsPanel.SetBounds(18, 232, width, 48);
                int bottomTop = 294;
                int bottomHeight = Math.Max(height - bottomTop - 16, 160);
                int chartWidth = (width - 14) * 2 / 5;
                _pnlRevenueChart.SetBounds(18, bottomTop, chartWidth, bottomHeight);
                _pnlRecentOrdersWrap.SetBounds(32 + chartWidth, bottomTop, width - chartWidth - 14, bottomHeight);
                _pnlRevenueChart.Invalidate();
            }
        }
    }
}
