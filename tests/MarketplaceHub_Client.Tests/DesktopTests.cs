using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace MarketplaceHubClient.Tests
{
    public class DesktopTests
    {
        private const string Showcase = "2. Витрина (FP & GG)";
        private const string Warehouse = "4. Единый Склад";

        private static Dictionary<string, object> Lot(Dictionary<string, object> state, string platform, string id)
        {
            return ((ArrayList)((Dictionary<string, object>)state["lots"])[platform]).Cast<Dictionary<string, object>>().First(l => Convert.ToString(l[platform == "funpay" ? "lot_id" : "item_id"]) == id);
        }

        [Fact]
        public void OverviewShowsTheStateAndGoesOfflineWhenTheHubStops()
        {
            using (FormSession s = new FormSession())
            {
                Assert.Equal("ОНЛАЙН • ЛОТОВ: 5", s.Ui(() => s.Field<Label>("_lblConnBadge").Text));
                string[] cards = { "_valProfit", "_valLots", "_valFunPay", "_valGGSell", "_valWarehouse", "_valPlugins", "_subProfit", "_subWarehouse" };
                Assert.Equal(new[] { "901 ₽", "5 активных лотов", "Лотов: 3", "Офферов: 2", "3 SKU", "4 модулей", "Оборот продаж: 990 ₽", "Локальных ключей: 5 шт." }, s.Ui(() => cards.Select(c => s.Field<Label>(c).Text).ToArray()));
                Assert.Equal(new object[] { 990.0, 900.9, 5, 3, 4 }, new object[] { s.Field<double>("_chartGrossRub"), s.Field<double>("_chartNetProfitRub"), s.Field<int>("_chartLotsCount"), s.Field<int>("_chartWhSkuCount"), s.Field<int>("_chartOrdersCount") });
                Assert.Equal(new List<string> { "FP-7001", "FP-7002", "GG-8001" }, s.Rows("_gridRecentOrders", 0));
                Assert.Null(s.Field<Panel>("_pnlOtaLock"));

                s.Gateway.Kill();
                s.Gateway.WaitForExit();
                s.Click("1. Обзор и Касса", "Обновить");
                s.WaitFor(() => s.Field<Label>("_lblConnBadge").Text == "ОФФЛАЙН • ОШИБКА");
            }
        }

        [Fact]
        public void ShowcaseTogglesRaisesSyncsAndOpensDonors()
        {
            using (FormSession s = new FormSession())
            {
                Assert.Equal(new List<string> { "FUNPAY", "FUNPAY", "FUNPAY", "GGSELL", "GGSELL" }, s.Rows("_gridShowcase", 0));
                s.Click(Showcase, "Вкл / Пауза лота", "_gridShowcase", "1001");
                s.WaitFor(() => s.Cell("_gridShowcase", "1001", 4) == "Пауза");
                Assert.Equal(false, Lot(s.State, "funpay", "1001")["is_active"]);

                s.Click(Showcase, "Поднять лоты FunPay");
                s.WaitFor(() => Lot(s.State, "funpay", "1002").ContainsKey("raised_at"), "raised_at");
                Assert.False(Lot(s.State, "funpay", "1001").ContainsKey("raised_at"));

                s.Click(Showcase, "Синхронизировать с площадками");
                s.WaitFor(() => s.Cell("_gridShowcase", "5001", 3) == "1090 RUB");
                Assert.Equal("Пауза", s.Cell("_gridShowcase", "1003", 4));

                s.Click(Showcase, "Скопировать лоты доноров");
                Assert.Equal(6, s.Field<int>("_currentTabIndex"));
                s.WaitFor(() => s.Rows("_gridDonors", 3).Contains("Steam ключ Elden Ring"));
            }
        }

        [Fact]
        public void OrdersDeliverTheSelectedOrderOnlyWhileKeysLast()
        {
            using (FormSession s = new FormSession())
            {
                const string tab = "3. Заказы и Выдача", button = "Выдать выбранный заказ в 1 клик";
                Assert.Equal(new List<string> { "FP-7001", "FP-7002", "GG-8001" }, s.Rows("_gridOrders", 0));
                s.Click(tab, button, "_gridOrders", "FP-7002");
                s.WaitFor(() => s.Cell("_gridOrders", "FP-7002", 5) == "Выдан");
                Assert.Equal("1", s.Cell("_gridWarehouse", "SKU-CP2077", 3));

                int mark = s.Log.Length;
                s.Click(tab, button, "_gridOrders", "GG-8001");
                s.WaitForLog(mark, "[ERR] Запрос не удался");
                Assert.Equal("Оплачен", s.Cell("_gridOrders", "GG-8001", 5));
            }
        }

        private static string ImportThroughDialog(FormSession s, string code)
        {
            s.ClickAndGoOn(Warehouse, "Импорт кода склада / поставщика");
            Form dialog = s.OpenForm("Импорт поставщика и склада");
            s.Ui(delegate ()
            {
                FormSession.FindControl(dialog, c => c is TextBox).Text = "";
                ((Button)FormSession.FindControl(dialog, c => c.Text == "Импортировать в магазин")).PerformClick();
            });
            Assert.True(s.Ui(() => dialog.Visible));
            int mark = s.Log.Length;
            s.Ui(delegate ()
            {
                FormSession.FindControl(dialog, c => c is TextBox).Text = code;
                ((Button)FormSession.FindControl(dialog, c => c.Text == "Импортировать в магазин")).PerformClick();
            });
            s.WaitFor(() => !dialog.Visible, "the import dialog to close");
            return s.Log.Substring(mark);
        }

        [Fact]
        public void WarehouseListsStockExportsAndImportsACode()
        {
            using (FormSession s = new FormSession())
            {
                Assert.Equal(new List<string> { "SKU-HADES2", "SKU-CP2077", "SKU-MC-JAVA" }, s.Rows("_gridWarehouse", 0));
                Assert.Equal(new List<string> { "3", "2", "0" }, s.Rows("_gridWarehouse", 3));
                Assert.Equal("1090 ₽", s.Cell("_gridWarehouse", "SKU-HADES2", 4));

                s.Click(Warehouse, "Экспорт склада (Код HUB-...)");
                Form box = s.OpenForm("Экспорт поставщиков и склада (HUB-...)");
                Assert.StartsWith("HUB-", s.Ui(() => Clipboard.GetText()));
                s.Ui(() => box.Close());

                string json = "{\"suppliers\":[{\"supplier_id\":\"sup-new\",\"name\":\"Новый поставщик\",\"provider_type\":\"universal_rest\",\"balance\":10,\"currency\":\"RUB\",\"is_enabled\":true,\"tg_contact\":\"@new\"}],"
                    + "\"warehouse\":[{\"sku\":\"SKU-NEW\",\"title\":\"New Game\",\"category\":\"Steam ключи\",\"retail_price_rub\":500}]}";
                ImportThroughDialog(s, "HUB-" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
                s.WaitFor(() => s.Cell("_gridWarehouse", "SKU-NEW", 4) == "500 ₽" && s.Rows("_gridSuppliers", 0).Contains("sup-new"));
                Assert.Equal("0", s.Cell("_gridWarehouse", "SKU-NEW", 3));
            }
        }

        [Fact]
        public void ARefusedImportLeavesTheGridsAsTheyWere()
        {
            using (FormSession s = new FormSession())
            {
                List<string> skus = s.Rows("_gridWarehouse", 0), suppliers = s.Rows("_gridSuppliers", 0);
                int mark = s.Log.Length;
                ImportThroughDialog(s, "HUB-not base64!");
                s.WaitForLog(mark, "[ERR] Запрос не удался");
                s.Click("1. Обзор и Касса", "Обновить");
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(skus, s.Rows("_gridWarehouse", 0));
                Assert.Equal(suppliers, s.Rows("_gridSuppliers", 0));
            }
        }

        [Fact]
        public void SuppliersListAndSyncTheirPriceListsIntoTheWarehouse()
        {
            using (FormSession s = new FormSession())
            {
                Assert.Equal(new List<string> { "sup-keyhub" }, s.Rows("_gridSuppliers", 0));
                s.Click("6. Поставщики B2B", "Синхронизировать прайс-листы API");
                s.WaitFor(() => s.Cell("_gridWarehouse", "SKU-ELDEN", 4) == "2290 ₽");
                Assert.Equal("1390 ₽", s.Cell("_gridWarehouse", "SKU-CP2077", 4));
                Assert.Equal("2", s.Cell("_gridWarehouse", "SKU-CP2077", 3));
            }
        }

        [Fact]
        public void ForwardedCommandsRunOnTheWorkspaceOfTheWindow()
        {
            using (FormSession s = new FormSession())
            {
                string home = TestHub.NewDir(), output;
                Assert.Equal(0, TestHub.RunExe(out output, home, s.Url, 120, null, "--install-dir", s.Dir, "--test"));
                Assert.Contains("[OK] v0.1.6a: 3 FunPay lots, 2 GGSell lots", output);
                Assert.Equal(0, TestHub.RunExe(out output, home, s.Url, 120, null, "--install-dir", s.Dir, "--simulate-order"));
                Assert.Contains("simulated order SIM-5", output);
                Assert.Equal(true, TestHub.Find(s.State, "orders", "order_id", "SIM-5")["test_mode"]);
                Assert.Equal(0, TestHub.RunExe(out output, home, s.Url, 120, null, "--install-dir", s.Dir, "--sync-prices"));
                Assert.Contains("lots changed: 4", output);

                s.Click("1. Обзор и Касса", "Обновить");
                s.WaitFor(() => s.Field<int>("_chartOrdersCount") == 5 && s.Cell("_gridShowcase", "1001", 3) == "1090 RUB");
                Assert.DoesNotContain("SIM-5", s.Rows("_gridOrders", 0));
            }
        }
    }
}
