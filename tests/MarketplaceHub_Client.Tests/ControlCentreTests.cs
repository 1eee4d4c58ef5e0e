using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MarketplaceHubClient.Tests
{
    public class ControlCentreTests
    {
        private static string[] Items(FormSession s, string list)
        {
            return s.Ui(() => s.Field<ListBox>(list).Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }

        [Fact]
        public void ChatsLoadHistoryAndSendRepliesButNotEmptyOnes()
        {
            using (FormSession s = new FormSession())
            {
                Assert.Equal(new[] { "[FUNPAY] ivan_petrov — Спасибо, ключ активировался!", "[GGSELL] anna_k — Есть ли аккаунт в наличии?" }, Items(s, "_lstChats"));
                s.Click("5. Живые Чаты CRM", "5. Живые Чаты CRM");
                s.Ui(() => s.Field<ListBox>("_lstChats").SelectedIndex = 1);
                s.WaitFor(() => s.Field<RichTextBox>("_rtbMessages").Text.Contains("Есть ли аккаунт в наличии?"), "history");

                s.Ui(delegate ()
                {
                    TextBox reply = s.Field<TextBox>("_txtChatReply");
                    reply.Text = "Да, аккаунт в наличии";
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(reply, new object[] { new KeyEventArgs(Keys.Return) });
                });
                s.WaitFor(() => Items(s, "_lstChats")[1] == "[GGSELL] anna_k — Да, аккаунт в наличии" && s.Field<RichTextBox>("_rtbMessages").Text.Contains("Вы ("), "reply");

                s.Ui(() => s.Field<TextBox>("_txtChatReply").Text = "   ");
                s.Click("5. Живые Чаты CRM", "Отправить ответ");
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(2, ((System.Collections.ArrayList)TestHub.Find(s.State, "chats", "chat_id", "gg-anna_k")["messages"]).Count);
            }
        }

        [Fact]
        public void DonorSearchFollowsTheQueryAndPlatformAndClonesALot()
        {
            using (FormSession s = new FormSession())
            {
                const string tab = "7. Поиск Доноров";
                s.Click(tab, tab);
                s.WaitFor(() => s.Rows("_gridDonors", 0).Count == 3, "the search on opening the tab");

                s.Ui(() => s.Field<ComboBox>("_cmbDonorPlatform").SelectedIndex = 2);
                s.Click(tab, "Найти продавцов и лоты");
                s.WaitFor(() => string.Join(",", s.Rows("_gridDonors", 3)) == "Steam Wallet 500 RUB", "ggsell only");

                s.Ui(delegate ()
                {
                    s.Field<ComboBox>("_cmbDonorPlatform").SelectedIndex = 1;
                    TextBox query = s.Field<TextBox>("_txtDonorQuery");
                    query.Text = "minecraft";
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(query, new object[] { new KeyEventArgs(Keys.Return) });
                });
                s.WaitFor(() => string.Join(",", s.Rows("_gridDonors", 3)) == "Аккаунт Minecraft", "funpay minecraft");

                s.Click(tab, "Скопировать выбранный лот в Витрину и Склад", "_gridDonors", "SteamKing");
                s.WaitFor(() => s.Rows("_gridShowcase", 2).Contains("Аккаунт Minecraft") && s.Rows("_gridWarehouse", 1).Contains("Аккаунт Minecraft"), "the clone");
                Assert.Equal("1190 RUB", s.Cell("_gridShowcase", "1004", 3));
            }
        }

        [Fact]
        public void PluginsRunSelfTestAndEnableTheSafeOnes()
        {
            using (FormSession s = new FormSession())
            {
                const string tab = "8. Плагины (60 шт.)";
                Assert.Equal("ВКЛЮЧЕН,ОЖИДАНИЕ OPT-IN,ОЖИДАНИЕ OPT-IN,ОЖИДАНИЕ OPT-IN", string.Join(",", s.Rows("_gridPlugins", 3)));
                s.Click(tab, "Запустить самодиагностику всех 60 плагинов");
                s.WaitFor(() => string.Join(",", s.Rows("_gridPlugins", 4)) == "13,0,0,0", "executions");
                s.Click(tab, "Включить безопасные плагины");
                s.WaitFor(() => string.Join(",", s.Rows("_gridPlugins", 3)) == "ВКЛЮЧЕН,ВКЛЮЧЕН,ВКЛЮЧЕН,ОЖИДАНИЕ OPT-IN", "safe plugins");
            }
        }

        [Fact]
        public void SettingsLoadParseCurlAndSaveIntoTheEnvFile()
        {
            using (FormSession s = new FormSession(dir => File.AppendAllText(Path.Combine(dir, ".env"), "FUNPAY_USER_AGENT=UA-Old\nGGSELL_SELLER_ID=4242\nFUNPAY_FEE_FRACTION=0.05\nFUNPAY_AUTO_RAISE_ENABLED=true\n")))
            {
                const string tab = "9. Сайт и Настройки", parse = "Извлечь ключи из cURL / PowerShell";
                s.WaitFor(() => s.Field<TextBox>("_txtEnvGgSellerId").Text == "4242", "env fields");
                Assert.Equal(new object[] { "UA-Old", "0.05", "0.08", true }, s.Ui(() => new object[] { s.Field<TextBox>("_txtEnvFpUa").Text, s.Field<TextBox>("_txtEnvFpFee").Text, s.Field<TextBox>("_txtEnvGgFee").Text, s.Field<CheckBox>("_chkEnvAutoRaise").Checked }));
                s.Ui(() => s.Field<TextBox>("_txtEnvFpFee").Text = "0.07");

                s.Click(tab, parse);
                Assert.Equal("Вставьте команду Copy as cURL / fetch из браузера.", s.Ui(() => s.Field<Label>("_lblEnvSaveStatus").Text));

                s.Ui(() => s.Field<TextBox>("_txtBrowserCurlRaw").Text = "curl 'https://funpay.com/' -H 'accept: text/html'");
                s.Click(tab, parse);
                s.WaitFor(() => s.Field<Label>("_lblEnvSaveStatus").Text.StartsWith("Ошибка разбора cURL"), "the parse error");
                Assert.Equal("", s.Ui(() => s.Field<TextBox>("_txtEnvFpKey").Text));

                s.Ui(() => s.Field<TextBox>("_txtBrowserCurlRaw").Text = "curl 'https://funpay.com/' -H 'user-agent: Mozilla/5.0 Test' -H 'cookie: golden_key=gk0123456789abcdef; PHPSESSID=1' -H 'authorization: Bearer tok_9876543210'");
                s.Click(tab, parse);
                s.WaitFor(() => s.Field<TextBox>("_txtEnvFpKey").Text == "gk0123456789abcdef", "the parsed keys");
                Assert.Equal(new[] { "Mozilla/5.0 Test", "tok_9876543210" }, s.Ui(() => new[] { s.Field<TextBox>("_txtEnvFpUa").Text, s.Field<TextBox>("_txtEnvGgKey").Text }));

                s.Click(tab, "Сохранить настройки .env и подключить");
                s.WaitFor(() => s.Field<Label>("_valFunPay").Text == "Онлайн" && s.Field<Label>("_valGGSell").Text == "ID 4242", "the connections");
                string env = File.ReadAllText(Path.Combine(s.Dir, ".env"));
                foreach (string line in new[] { "GATEWAY_PORT=", "FUNPAY_GOLDEN_KEY=gk0123456789abcdef", "FUNPAY_USER_AGENT=Mozilla/5.0 Test", "GGSELL_API_KEY=tok_9876543210", "FUNPAY_FEE_FRACTION=0.07", "FUNPAY_AUTO_RAISE_ENABLED=true" })
                {
                    Assert.Contains(line, env);
                }
                Assert.Equal("0.07", s.Ui(() => s.Field<TextBox>("_txtEnvFpFee").Text));
            }
        }

        [Fact]
        public void OtaLockCoversTheWindowAndRefusesTheUnsignedUpdate()
        {
            using (FormSession s = new FormSession(dir => File.WriteAllText(Path.Combine(dir, "hub_state.json"), File.ReadAllText(Path.Combine(dir, "hub_state.json")).Replace("\"latest_version\": \"0.1.6a\", \"changelog\": \"Текущая версия Marketplace Automation Hub.\"", "\"latest_version\": \"0.1.7\", \"changelog\": \"Новая выдача ключей\""))))
            {
                s.WaitFor(() => s.Field<Panel>("_pnlOtaLock") != null && s.Field<Panel>("_pnlOtaLock").Visible, "the lock panel");
                Assert.Equal("Доступна новая версия Marketplace Automation Hub v0.1.7", s.Ui(() => s.Field<Label>("_lblOtaTitle").Text));
                Assert.EndsWith("Новая выдача ключей", s.Ui(() => s.Field<Label>("_lblOtaDesc").Text));

                s.Ui(() => s.Field<Button>("_btnOtaUpdate").PerformClick());
                Form error = s.OpenForm("Ошибка обновления");
                s.Ui(() => error.Close());
                s.WaitFor(() => s.Field<Button>("_btnOtaUpdate").Text == "Повторить установку обновления", "the retry text");
                Assert.True(s.Ui(() => s.Field<Panel>("_pnlOtaLock").Visible));
                Assert.False(File.Exists(Path.Combine(s.Dir, ".ota_applied.json")));

                // The server withdraws the update, then announces a newer one: the modal shows the newer one.
                string state = Path.Combine(s.Dir, "hub_state.json");
                File.WriteAllText(state, File.ReadAllText(state).Replace("\"0.1.7\"", "\"0.1.6a\""));
                s.WaitFor(() => !s.Field<Panel>("_pnlOtaLock").Visible, "the lock to lift");
                File.WriteAllText(state, File.ReadAllText(state).Replace("\"0.1.6a\"", "\"0.1.8\"").Replace("Новая выдача ключей", "Вторая выдача"));
                s.WaitFor(() => s.Field<Panel>("_pnlOtaLock").Visible, "the second lock");
                Assert.Equal(new[] { "Доступна новая версия Marketplace Automation Hub v0.1.8", "Скачать и установить обязательное обновление v0.1.8" }, s.Ui(() => new[] { s.Field<Label>("_lblOtaTitle").Text, s.Field<Button>("_btnOtaUpdate").Text }));
                Assert.EndsWith("Вторая выдача", s.Ui(() => s.Field<Label>("_lblOtaDesc").Text));
            }
        }

        [Fact]
        public void TrayMenuRestoresRaisesSyncsOpensThePanelAndExits()
        {
            using (FormSession s = new FormSession())
            {
                Func<string, ToolStripItem> item = text => s.Field<NotifyIcon>("_trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
                s.Ui(delegate () { s.Form.Hide(); item("Развернуть окно приложения").PerformClick(); });
                Assert.True(s.Ui(() => s.Form.Visible));

                s.Ui(() => item("Поднять лоты FunPay").PerformClick());
                s.WaitFor(() => File.ReadAllText(Path.Combine(s.Dir, "hub_state.json")).Contains("raised_at"), "raised_at");
                s.Ui(() => item("Синхронизировать витрину").PerformClick());
                s.WaitFor(() => s.Cell("_gridShowcase", "5001", 3) == "1090 RUB", "the sync");
                s.Ui(() => item("Открыть Web-Студию (как на сайте)").PerformClick());
                s.Ui(() => item("Выход").PerformClick());
                s.WaitFor(() => s.Form.IsDisposed || !s.Form.Visible, "the exit");
            }
        }
    }
}
