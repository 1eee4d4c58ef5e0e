using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MarketplaceHubClient {
    static partial class Program {
        internal sealed partial class MarketplaceHubDesktopForm : Form {
            #region Tab Builders

            private void BuildBrowserTab(Panel page) {
                Panel p = new Panel { Location = new Point(18, 16), Size = new Size(1240, 124), BackColor = Color.FromArgb(18, 20, 32), BorderStyle = BorderStyle.FixedSingle };
                Label t = new Label { Text = "ПОЛНЫЙ ИНТЕРФЕЙС MARKETPLACE AUTOMATION HUB v0.1.6a", Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(165, 180, 252), Location = new Point(16, 12), Size = new Size(880, 22) };
                Label d = new Label { Text = "Нажмите кнопку ниже для запуска полного интерфейса программы со всеми модальными окнами, графиками и 60 плитками плагинов.", Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(180, 188, 208), Location = new Point(16, 36), Size = new Size(1150, 22) };
                Button b1 = CreateStyledButton("Открыть Полную Панель Программы", new Point(16, 68), new Size(340, 40), Color.FromArgb(99, 102, 241));
                b1.Click += (s, e) => OpenDesktopAppWindow(_activeBaseUrl + "/?desktop=1", "", true);
                Button b2 = CreateStyledButton("Открыть Мобильную Версию (/mobile)", new Point(366, 68), new Size(275, 40), Color.FromArgb(16, 185, 129));
                b2.Visible = false;
                Button b3 = CreateStyledButton("Автономный файл MarketplaceHub_Browser.html", new Point(651, 68), new Size(320, 40), Color.FromArgb(6, 182, 212));
                b3.Click += (s, e) => {
                    try {
                        string path = Path.Combine(_workDir, "MarketplaceHub_Browser.html");
                        if (!File.Exists(path)) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MarketplaceHub_Browser.html");
                        if (File.Exists(path)) { var psi = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }; System.Diagnostics.Process.Start(psi); }
                    } catch { }
                };
                p.Controls.Add(t); p.Controls.Add(d); p.Controls.Add(b1); p.Controls.Add(b2); p.Controls.Add(b3);

                // ENV SETTINGS & IMPORT PANEL
                Panel pnlEnv = new Panel { Location = new Point(18, 152), Size = new Size(1240, 510), BackColor = Color.FromArgb(16, 18, 28), BorderStyle = BorderStyle.FixedSingle };
                Label lblEnv = new Label { Text = "ВСТРОЕННЫЙ РЕДАКТОР НАСТРОЕК И КЛЮЧЕЙ (.ENV) — FUNPAY & GGSELL:", Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(110, 231, 183), Location = new Point(18, 14), Size = new Size(760, 24) };

                int ey = 48;
                pnlEnv.Controls.Add(CreateEnvLabel("FUNPAY_GOLDEN_KEY (сессия FunPay):", new Point(18, ey)));
                _txtEnvFpKey = CreateEnvTextBox(new Point(310, ey - 3), 420, true);
                pnlEnv.Controls.Add(_txtEnvFpKey);

                ey += 42;
                pnlEnv.Controls.Add(CreateEnvLabel("FUNPAY_USER_AGENT (User-Agent браузера):", new Point(18, ey)));
                _txtEnvFpUa = CreateEnvTextBox(new Point(310, ey - 3), 680, false);
                pnlEnv.Controls.Add(_txtEnvFpUa);

                ey += 42;
                pnlEnv.Controls.Add(CreateEnvLabel("GGSELL_API_KEY (ключ API seller.ggsel.com):", new Point(18, ey)));
                _txtEnvGgKey = CreateEnvTextBox(new Point(310, ey - 3), 420, true);
                pnlEnv.Controls.Add(_txtEnvGgKey);

                ey += 42;
                pnlEnv.Controls.Add(CreateEnvLabel("GGSELL_SELLER_ID (ID продавца GGSell):", new Point(18, ey)));
                _txtEnvGgSellerId = CreateEnvTextBox(new Point(310, ey - 3), 180, false);
                pnlEnv.Controls.Add(_txtEnvGgSellerId);

                ey += 42;
                pnlEnv.Controls.Add(CreateEnvLabel("Комиссия FunPay / GGSell (доля):", new Point(18, ey)));
                _txtEnvFpFee = CreateEnvTextBox(new Point(310, ey - 3), 100, false); _txtEnvFpFee.Text = "0.09";
                _txtEnvGgFee = CreateEnvTextBox(new Point(425, ey - 3), 100, false); _txtEnvGgFee.Text = "0.08";
                _chkEnvAutoRaise = new CheckBox { Text = "Автоподнятие лотов FunPay (Opt-In)", ForeColor = Color.FromArgb(226, 232, 240), Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(545, ey - 2), Size = new Size(280, 26) };
                pnlEnv.Controls.Add(_txtEnvFpFee); pnlEnv.Controls.Add(_txtEnvGgFee); pnlEnv.Controls.Add(_chkEnvAutoRaise);

                ey += 46;
                pnlEnv.Controls.Add(CreateEnvLabel("Импорт сессии из браузера (Copy as cURL / fetch):", new Point(18, ey)));
                _txtBrowserCurlRaw = new TextBox { Location = new Point(310, ey - 3), Size = new Size(680, 68), Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(22, 25, 38), ForeColor = Color.FromArgb(226, 232, 240), Font = new Font("Consolas", 8.5f) };
                pnlEnv.Controls.Add(_txtBrowserCurlRaw);

                ey += 78;
                Button b4 = CreateStyledButton("Извлечь ключи из cURL / PowerShell", new Point(310, ey), new Size(275, 38), Color.FromArgb(6, 182, 212));
                b4.Click += (s, e) => ParseBrowserCurlInDesktop();
                Button b5 = CreateStyledButton("Сохранить настройки .env и подключить", new Point(595, ey), new Size(310, 38), Color.FromArgb(16, 185, 129));
                b5.Click += (s, e) => SaveDesktopEnvSettings();

                _lblEnvSaveStatus = new Label { Text = "Настройки синхронизированы с файлом .env и локальным сервером.", Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(165, 180, 252), Location = new Point(310, ey + 48), Size = new Size(760, 24) };

                pnlEnv.Controls.Add(lblEnv); pnlEnv.Controls.Add(b4); pnlEnv.Controls.Add(b5); pnlEnv.Controls.Add(_lblEnvSaveStatus);
                page.Controls.Add(pnlEnv); page.Controls.Add(p);
            }

            private static Label CreateEnvLabel(string text, Point loc) {
                return new Label { Text = text, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(203, 213, 225), Location = loc, Size = new Size(285, 22) };
            }

            private static TextBox CreateEnvTextBox(Point loc, int width, bool isPassword) {
                TextBox tb = new TextBox { Location = loc, Size = new Size(width, 28), BackColor = Color.FromArgb(24, 27, 42), ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f) };
                if (isPassword) tb.UseSystemPasswordChar = true;
                return tb;
            }

            #endregion

            #region OTA Lock Overlay Modal

            private void ShowOtaLockModal(string version, string changelog) {
                if (_isOtaLockActive) return;
                _isOtaLockActive = true;

                if (_pnlOtaLock == null) {
                    _pnlOtaLock = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 9, 10, 15), Visible = false };
                    Panel pnlBox = new Panel { Size = new Size(640, 320), BackColor = Color.FromArgb(20, 22, 34), BorderStyle = BorderStyle.FixedSingle };
                    Label badge = new Label { Text = "КРИТИЧЕСКОЕ ОБЯЗАТЕЛЬНОЕ ОБНОВЛЕНИЕ", Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(248, 113, 113), BackColor = Color.FromArgb(45, 20, 25), TextAlign = ContentAlignment.MiddleCenter, Location = new Point(24, 20), Size = new Size(330, 28) };
                    _lblOtaTitle = new Label { Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(24, 58), Size = new Size(590, 28) };
                    _lblOtaDesc = new Label { Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(203, 213, 225), Location = new Point(24, 94), Size = new Size(590, 130) };

                    _btnOtaUpdate = new Button { Location = new Point(24, 240), Size = new Size(590, 48), BackColor = Color.FromArgb(99, 102, 241), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Cursor = Cursors.Hand };
                    _btnOtaUpdate.FlatAppearance.BorderColor = Color.FromArgb(129, 140, 248);
                    _btnOtaUpdate.Click += (s, e) => {
                        string target = (string)_btnOtaUpdate.Tag;
                        _btnOtaUpdate.Enabled = false;
                        _btnOtaUpdate.Text = "Скачивание и применение обновления...";
                        ThreadPool.QueueUserWorkItem(delegate (object st) {
                            try {
                                string wd = _workDir;
                                try { HttpPostJson(_activeBaseUrl + "/api/dashboard/ota/apply", "{\"target_version\":\"" + target + "\"}"); } catch { }
                                Action<string> logFn = delegate (string m) {
                                    AppendEventLog("[OTA] " + m);
                                };
                                Program.TryAutoUpdateFromServer(wd, logFn);
                                _lastAppliedOtaVer = target;
                                this.Invoke(new Action(delegate () {
                                    _isOtaLockActive = false; if (_pnlOtaLock != null) _pnlOtaLock.Visible = false;
                                    _btnOtaUpdate.Enabled = true;
                                    AppendEventLog("[OK] Обновление v" + target + " успешно установлено.");
                                    RefreshHubDataAsync();
                                }));
                            } catch (Exception ex) {
                                try { this.Invoke(new Action(delegate () {
                                    _btnOtaUpdate.Enabled = true;
                                    _btnOtaUpdate.Text = "Повторить установку обновления";
                                    MessageBox.Show("Ошибка OTA обновления: " + ex.Message, "Ошибка обновления", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                })); } catch { }
                            }
                        });
                    };

                    pnlBox.Controls.Add(badge); pnlBox.Controls.Add(_lblOtaTitle); pnlBox.Controls.Add(_lblOtaDesc); pnlBox.Controls.Add(_btnOtaUpdate);
                    _pnlOtaLock.Controls.Add(pnlBox); this.Controls.Add(_pnlOtaLock);
                }
                _lblOtaTitle.Text = "Доступна новая версия Marketplace Automation Hub v" + version;
                _lblOtaDesc.Text = "Для продолжения работы в соответствии со стандартами безопасности FunPay и GGSell требуется применить обновление.\n\n" + changelog;
                _btnOtaUpdate.Text = "Скачать и установить обязательное обновление v" + version; _btnOtaUpdate.Tag = version;
                _pnlOtaLock.Visible = true;
                _pnlOtaLock.BringToFront();
                OnDesktopFormResize(null, null);
            }

            #endregion

            #region Marketplace Companion Bridge & API

            private void LaunchCompanionExe(string primaryName, string fallbackName) {
                try {
                    string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    string downloads = Path.Combine(user, "Downloads");
                    string dlFolder = Path.Combine(downloads, "MarketplaceAutomationHub");
                    DirectoryInfo parentInfo = Directory.GetParent(_workDir);
                    string parentDir = parentInfo != null ? parentInfo.FullName : _workDir;

                    string[] searchDirs = new string[] {
                        _workDir,
                        Path.Combine(_workDir, "dist"),
                        parentDir,
                        Path.Combine(parentDir, "dist"),
                        desk,
                        dlFolder,
                        Path.Combine(dlFolder, "dist"),
                        downloads
                    };

                    foreach (string d in searchDirs) {
                        if (string.IsNullOrWhiteSpace(d)) continue;
                        string[] names = new string[] { primaryName, fallbackName };
                        foreach (string n in names) {
                            if (string.IsNullOrWhiteSpace(n)) continue;
                            string p = Path.Combine(d, n);
                            if (File.Exists(p)) {
                                var psi = new System.Diagnostics.ProcessStartInfo(p) { WorkingDirectory = _workDir };
                                System.Diagnostics.Process.Start(psi);
                                AppendEventLog("[OK] Запущен компонент: " + Path.GetFileName(p));
                                return;
                            }
                        }
                    }

                    if (primaryName.IndexOf("Extension", StringComparison.OrdinalIgnoreCase) >= 0) {
                        TriggerApiPostAsync("/api/dashboard/ecosystem/install-extension", "{\"browser\":\"auto\"}", "Расширение браузера подключено через шлюз");
                    } else {
                        AppendEventLog("[WARN] Файл " + primaryName + " не найден.");
                    }
                } catch (Exception ex) {
                    AppendEventLog("[ERR] Ошибка запуска " + primaryName + ": " + ex.Message);
                }
            }

            private void AppendEventLog(string msg) {
                Console.WriteLine("[MarketplaceHub_Client] " + msg);
            }

            private static string HttpPostJson(string targetUrl, string jsonBody) {
                var req = (HttpWebRequest)WebRequest.Create(targetUrl);
                req.Method = "POST"; req.ContentType = "application/json; charset=utf-8"; req.Timeout = 15000;
                byte[] b = System.Text.Encoding.UTF8.GetBytes(jsonBody ?? "{}");
                req.ContentLength = b.Length;
                using (var sw = req.GetRequestStream()) { sw.Write(b, 0, b.Length); }
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) return sr.ReadToEnd();
                }
            }

            private void TriggerApiPostAsync(string path, string jsonBody, string okLog) {
                ThreadPool.QueueUserWorkItem(delegate (object st) {
                    try {
                        string u = _activeBaseUrl.TrimEnd('/') + path;
                        HttpPostJson(u, jsonBody);
                        AppendEventLog("[OK] " + okLog);
                        RefreshHubDataAsync();
                    } catch (Exception ex) {
                        AppendEventLog("[ERR] Запрос не удался: " + ex.Message);
                    }
                });
            }

            // Код шаринга и экспорт
            private void ExportSuppliersOrWarehouseDialog() {
                ThreadPool.QueueUserWorkItem(delegate (object st) {
                    try {
                        string url = _activeBaseUrl.TrimEnd('/') + "/api/dashboard/suppliers/share/export";
                        string json = HttpPostJson(url, "{}");
                        var resp = _json.Deserialize<Dictionary<string, object>>(json ?? "{}");
                        string shareCode = GetStr(resp, "share_code", "");
                        this.Invoke(new Action(delegate () {
                            if (!string.IsNullOrEmpty(shareCode)) {
                                bool copied = false;
                                try { Clipboard.SetText(shareCode); copied = true; } catch { }
                                AppendEventLog(copied ? "[OK] Код экспорта поставщиков и склада скопирован в буфер обмена (" + shareCode.Length + " симв.)" : "[WARN] Код экспорта сформирован, но буфер обмена занят другим приложением.");
                                MessageBox.Show((copied ? "Код экспорта поставщиков и единого склада сформирован и УЖЕ скопирован в буфер обмена (Ctrl+V):" : "Код экспорта сформирован, но НЕ скопирован: буфер обмена занят другим приложением. Повторите экспорт.") + "\r\n\r\n" + (shareCode.Length > 260 ? shareCode.Substring(0, 260) + "..." : shareCode), "Экспорт поставщиков и склада (HUB-...)", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            } else AppendEventLog("[WARN] Сервер вернул пустой код экспорта.");
                        }));
                    } catch (Exception ex) { AppendEventLog("[ERR] Ошибка экспорта: " + ex.Message); }
                });
            }

            // Код импорта
            private void ImportSupplierDialog() {
                using (Form dlg = new Form()) {
                    dlg.Text = "Импорт поставщика и склада по коду (HUB-... / HSUP1-... / HWH1-...)";
                    dlg.Size = new Size(560, 240); dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.FormBorderStyle = FormBorderStyle.FixedDialog; dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                    dlg.BackColor = Color.FromArgb(14, 16, 25); dlg.ForeColor = Color.White;

                    Label l = new Label { Text = "Вставьте код обмена поставщика или склада (HUB-... / HSUP1-... / HWH1-...):", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(199, 210, 254), Location = new Point(16, 16), Size = new Size(510, 24) };
                    TextBox tb = new TextBox { Location = new Point(16, 46), Size = new Size(510, 80), Multiline = true, BackColor = Color.FromArgb(24, 27, 42), ForeColor = Color.White, Font = new Font("Consolas", 9f) };

                    try {
                        string cpy = Clipboard.GetText() ?? "";
                        if (cpy.StartsWith("HUB-", StringComparison.OrdinalIgnoreCase) || cpy.StartsWith("HSUP", StringComparison.OrdinalIgnoreCase) || cpy.StartsWith("HWH", StringComparison.OrdinalIgnoreCase))
                            tb.Text = cpy.Trim();
                    } catch { }

                    Button bOk = CreateStyledButton("Импортировать в магазин", new Point(16, 140), new Size(240, 38), Color.FromArgb(16, 185, 129));
                    bOk.Click += (s, e) => {
                        string code = (tb.Text ?? "").Trim(); if (string.IsNullOrEmpty(code)) return;
                        TriggerApiPostAsync("/api/dashboard/suppliers/share/import", _json.Serialize(new Dictionary<string, object> { { "share_code", code } }), "Код поставщика/склада успешно импортирован");
                        dlg.DialogResult = DialogResult.OK; dlg.Close();
                    };
                    Button bCancel = CreateStyledButton("Отмена", new Point(268, 140), new Size(120, 38), Color.FromArgb(34, 38, 58));
                    bCancel.Click += (s, e) => { dlg.Close(); };

                    dlg.Controls.Add(l); dlg.Controls.Add(tb); dlg.Controls.Add(bOk); dlg.Controls.Add(bCancel);
                    dlg.ShowDialog(this);
                }
            }

            // DONOR THIEF
            private void RunDonorSearchAsync() {
                string q = (_txtDonorQuery != null ? _txtDonorQuery.Text : "steam").Trim();
                if (string.IsNullOrEmpty(q)) q = "steam";
                string plat = "all";
                if (_cmbDonorPlatform != null) {
                    if (_cmbDonorPlatform.SelectedIndex == 1) plat = "funpay";
                    else if (_cmbDonorPlatform.SelectedIndex == 2) plat = "ggsell";
                }
                AppendEventLog("[ПОИСК] Поиск продавцов и лотов по запросу '" + q + "' (" + plat + ")...");

                ThreadPool.QueueUserWorkItem(delegate (object st) {
                    try {
                        string url = _activeBaseUrl.TrimEnd('/') + "/api/dashboard/sellers/search?q=" + Uri.EscapeDataString(q) + "&platform=" + Uri.EscapeDataString(plat);
                        string json = HttpGetJson(url);
                        if (string.IsNullOrEmpty(json)) return;
                        var resp = _json.Deserialize<Dictionary<string, object>>(json);
                        if (resp == null) return;

                        object[] sellers = AsObjectArray(resp.ContainsKey("sellers") ? resp["sellers"] : null);
                        this.Invoke(new Action(delegate () {
                            _donorLotItems.Clear();
                            _gridDonors.Rows.Clear();

                            foreach (object sObj in sellers) {
                                var srec = sObj as Dictionary<string, object>;
                                if (srec == null) continue;
                                string sPlat = GetStr(srec, "platform", "funpay");
                                string sUser = GetStr(srec, "username", "Seller");
                                object[] sLots = AsObjectArray(srec.ContainsKey("lots") ? srec["lots"] : null);

                                if (sLots.Length > 0) {
                                    foreach (object lObj in sLots) {
                                        var lrec = lObj as Dictionary<string, object>;
                                        if (lrec != null) {
                                            var mergedLot = new Dictionary<string, object>(lrec);
                                            mergedLot["platform"] = sPlat;
                                            mergedLot["seller_username"] = sUser;
                                            _donorLotItems.Add(mergedLot);

                                            _gridDonors.Rows.Add(sPlat.ToUpperInvariant(), sUser, GetStr(lrec, "lot_id", GetStr(lrec, "id", "0")), GetStr(lrec, "title", "Лот"), (GetNum(lrec, "price_rub") > 0 ? GetNum(lrec, "price_rub").ToString("0") + " ₽" : GetNum(lrec, "price").ToString("0") + " ₽"), GetStr(lrec, "category", "Каталог"));
                                        }
                                    }
                                }
                            }
                            AppendEventLog("[OK] Найдено лотов доноров для клонирования: " + _donorLotItems.Count);
                        }));
                    } catch (Exception ex) { AppendEventLog("[ERR] Ошибка поиска доноров: " + ex.Message); }
                });
            }

            private void CloneSelectedDonorLot() {
                if (_gridDonors.SelectedRows.Count == 0) { AppendEventLog("[WARN] Сначала найдите и выберите лот донора в таблице."); return; }
                int idx = _gridDonors.SelectedRows[0].Index;
                if (idx < 0 || idx >= _donorLotItems.Count) return;

                var l = _donorLotItems[idx];
                string p = GetStr(l, "platform", "funpay").ToLowerInvariant();
                string s = GetStr(l, "seller_username", "DonorSeller");
                string id = GetStr(l, "lot_id", GetStr(l, "id", "10001"));
                int node = (int)GetNum(l, "node_id");
                string t = GetStr(l, "title", "Скопированный лот");
                double pr = GetNum(l, "price_rub"); if (pr <= 0) pr = GetNum(l, "price"); if (pr <= 0) pr = 299;
                string url = GetStr(l, "url", GetStr(l, "donor_url", ""));
                string cat = GetStr(l, "category", "");

                var clonePayload = new Dictionary<string, object> {
                    { "platform", p },
                    { "seller_username", s },
                    { "lot_id", id },
                    { "node_id", node },
                    { "title", t },
                    { "category", cat },
                    { "price_rub", pr },
                    { "currency", "RUB" },
                    { "url", url },
                    { "donor_url", url }
                };
                string cloneJson = _json.Serialize(clonePayload);
                TriggerApiPostAsync("/api/dashboard/sellers/clone-lot", cloneJson, "Лот '" + t + "' скопирован в Живую Витрину и Склад");
            }

            #endregion
        }
    }
}
