/*
 * Keeps a WinForms hub dashboard in sync with a local hub's HTTP API and lets the user edit
 * connection settings and answer buyer chats. The Shown handler loads state once and then starts
 * the poll timer, each tick repeats the load, and closing the form stops the timer. Network calls
 * run on the thread pool, and their results come back to the UI thread through Invoke. Responses
 * are read as Dictionary<string, object> trees through GetStr, GetNum and AsObjectArray, so a
 * missing key yields a default. _chatItems is kept index-for-index with _lstChats.Items, and
 * _selectedChat keeps the open dialog across refreshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MarketplaceHubClient;

internal static partial class Program
{
	internal sealed partial class MarketplaceHubDesktopForm : Form
	{
		private void ParseBrowserCurlInDesktop()
		{
			// A null text box counts as empty input, so the method stops at the status prompt and
			// sends no request.
			string raw = (_txtBrowserCurlRaw != null ? _txtBrowserCurlRaw.Text : "").Trim();
			if (string.IsNullOrEmpty(raw))
			{
				if (_lblEnvSaveStatus != null)
				{
					_lblEnvSaveStatus.Text = "Вставьте команду Copy as cURL / fetch из браузера.";
				}
				return;
			}
			// The server parses the command, so the HTTP round trip runs off the UI thread, and
			// only the field updates are marshalled back.
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					string responseJson = HttpPostJson(_activeBaseUrl.TrimEnd('/') + "/api/dashboard/env/parse-browser", _json.Serialize(new Dictionary<string, object> { ["raw_input"] = raw }));
					// A null response is read as an empty object, which leaves extracted null and
					// falls through to the not-found message.
					Dictionary<string, object> response = _json.Deserialize<Dictionary<string, object>>(responseJson ?? "{}");
					Dictionary<string, object> extracted = ((response != null && response.ContainsKey("extracted_values")) ? (response["extracted_values"] as Dictionary<string, object>) : null);
					// extracted_values is preferred, and extracted_preview is read only when the
					// first key is absent or is not an object.
					if (extracted == null && response != null && response.ContainsKey("extracted_preview"))
					{
						extracted = response["extracted_preview"] as Dictionary<string, object>;
					}
					Invoke(new Action(delegate
					{
						bool filled = false;
						if (extracted != null)
						{
							string goldenKey = GetStr(extracted, "FUNPAY_GOLDEN_KEY", "");
							string userAgent = GetStr(extracted, "FUNPAY_USER_AGENT", "");
							string ggsellKey = GetStr(extracted, "GGSELL_API_KEY", "");
							// A value containing "..." is skipped and does not set filled, so a
							// shortened value never replaces what is already in the box.
							if (!string.IsNullOrEmpty(goldenKey) && !goldenKey.Contains("..."))
							{
								_txtEnvFpKey.Text = goldenKey;
								filled = true;
							}
							if (!string.IsNullOrEmpty(userAgent) && !userAgent.Contains("..."))
							{
								_txtEnvFpUa.Text = userAgent;
								filled = true;
							}
							if (!string.IsNullOrEmpty(ggsellKey) && !ggsellKey.Contains("..."))
							{
								_txtEnvGgKey.Text = ggsellKey;
								filled = true;
							}
						}
						if (_lblEnvSaveStatus != null)
						{
							_lblEnvSaveStatus.Text = filled ? "Ключи сессии успешно извлечены из cURL! Нажмите «Сохранить настройки .env»." : "В команде cURL не найдено ключей сессии FunPay / GGSell.";
						}
						AppendEventLog(filled ? "[OK] Ключи сессии извлечены из браузерной команды cURL." : "[WARN] В браузерной команде cURL не найдено ключей сессии.");
					}));
				}
				catch (Exception ex)
				{
					// Invoke itself can throw once the form's handle is gone, so the error report
					// is guarded too and any failure there is dropped.
					try
					{
						Invoke(new Action(delegate
						{
							if (_lblEnvSaveStatus != null)
							{
								_lblEnvSaveStatus.Text = "Ошибка разбора cURL: " + ex.Message;
							}
						}));
					}
					catch
					{
					}
				}
			});
		}

		private void SaveDesktopEnvSettings()
		{
			Dictionary<string, object> updates = new Dictionary<string, object>();
			// Blank fields are left out of the payload. The two key fields are also skipped when
			// their text contains "...", the same rule the cURL parser applies when filling them.
			if (_txtEnvFpKey != null && !string.IsNullOrWhiteSpace(_txtEnvFpKey.Text) && !_txtEnvFpKey.Text.Contains("..."))
			{
				updates["FUNPAY_GOLDEN_KEY"] = _txtEnvFpKey.Text.Trim();
			}
			if (_txtEnvFpUa != null && !string.IsNullOrWhiteSpace(_txtEnvFpUa.Text))
			{
				updates["FUNPAY_USER_AGENT"] = _txtEnvFpUa.Text.Trim();
			}
			if (_txtEnvGgKey != null && !string.IsNullOrWhiteSpace(_txtEnvGgKey.Text) && !_txtEnvGgKey.Text.Contains("..."))
			{
				updates["GGSELL_API_KEY"] = _txtEnvGgKey.Text.Trim();
			}
			if (_txtEnvGgSellerId != null && !string.IsNullOrWhiteSpace(_txtEnvGgSellerId.Text))
			{
				updates["GGSELL_SELLER_ID"] = _txtEnvGgSellerId.Text.Trim();
			}
			if (_txtEnvFpFee != null && !string.IsNullOrWhiteSpace(_txtEnvFpFee.Text))
			{
				updates["FUNPAY_FEE_FRACTION"] = _txtEnvFpFee.Text.Trim();
			}
			if (_txtEnvGgFee != null && !string.IsNullOrWhiteSpace(_txtEnvGgFee.Text))
			{
				updates["GGSELL_FEE_FRACTION"] = _txtEnvGgFee.Text.Trim();
			}
			if (_chkEnvAutoRaise != null)
			{
				// The checkbox is always sent when it exists, as the lowercase string "true" or
				// "false", so auto-raise is written on every save.
				updates["FUNPAY_AUTO_RAISE_ENABLED"] = (_chkEnvAutoRaise.Checked ? "true" : "false");
			}
			// The body has the shape {"updates": {...}}, with every value a string.
			string body = _json.Serialize(new Dictionary<string, object> { ["updates"] = updates });
			if (_lblEnvSaveStatus != null)
			{
				_lblEnvSaveStatus.Text = "Сохранение настроек .env и переподключение контуров...";
			}
			// TriggerApiPostAsync is given its own success message, and the status label is then
			// set to the saved text right after the call returns.
			TriggerApiPostAsync("/api/dashboard/env", body, "Настройки .env успешно сохранены и применены");
			if (_lblEnvSaveStatus != null)
			{
				_lblEnvSaveStatus.Text = "Настройки .env успешно сохранены! Контуры FunPay и GGSell обновлены.";
			}
		}

		private void RefreshHubDataAsync()
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					// HttpGetJson returns null on any failure, so a null here becomes a
					// WebException and goes to the offline path below. An empty string skips the
					// update and leaves the badge as it was.
					string stateJson = HttpGetJson(_activeBaseUrl + "/api/dashboard/state") ?? throw new WebException("Hub is offline");
					if (!string.IsNullOrEmpty(stateJson))
					{
						Dictionary<string, object> state = _json.Deserialize<Dictionary<string, object>>(stateJson);
						if (state != null)
						{
							Invoke(new Action(delegate
							{
								ApplyStateToUi(state);
							}));
						}
					}
				}
				catch
				{
					// Invoke can throw if the form is closing while a poll is in flight, so that
					// failure is swallowed.
					try
					{
						Invoke(new Action(delegate
						{
							_lblConnBadge.Text = "ОФФЛАЙН • ОШИБКА";
							_lblConnBadge.BackColor = Color.FromArgb(60, 20, 25);
							_lblConnBadge.ForeColor = Color.FromArgb(248, 113, 113);
						}));
					}
					catch
					{
					}
				}
			});
		}

		/// <summary>
		/// Any failure returns null: DNS or connection errors, the 8-second timeout, and
		/// non-success status codes, which GetResponse raises as WebException. The body is always
		/// decoded as UTF-8.
		/// </summary>
		private static string HttpGetJson(string url)
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = "GET";
				request.Timeout = 8000;
				using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				using StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
				return reader.ReadToEnd();
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Turns whatever the JSON deserializer produced for an array into object[]. An object[] is
		/// returned as is, an ArrayList or any other ICollection is copied, and null or a scalar
		/// such as a string gives an empty array, so callers can loop without null checks.
		/// </summary>
		private static object[] AsObjectArray(object val)
		{
			if (val == null)
			{
				return new object[0];
			}
			object[] array = val as object[];
			if (array != null)
			{
				return array;
			}
			ArrayList arrayList = val as ArrayList;
			if (arrayList != null)
			{
				return arrayList.ToArray();
			}
			ICollection collection = val as ICollection;
			if (collection != null)
			{
				object[] copy = new object[collection.Count];
				collection.CopyTo(copy, 0);
				return copy;
			}
			return new object[0];
		}

		/// <summary>
		/// A missing key or a null value gives defVal. Any other value goes through
		/// Convert.ToString with the current culture.
		/// </summary>
		private static string GetStr(Dictionary<string, object> d, string key, string defVal = "")
		{
			if (d == null || !d.ContainsKey(key) || d[key] == null)
			{
				return defVal;
			}
			return Convert.ToString(d[key]);
		}

		/// <summary>
		/// Missing or null values give 0.0. If invariant conversion throws, commas are turned into
		/// dots and the text is parsed again. Input that still fails, such as "abc", gives 0.0
		/// instead of an exception.
		/// </summary>
		private static double GetNum(Dictionary<string, object> d, string key)
		{
			if (d == null || !d.ContainsKey(key) || d[key] == null)
			{
				return 0.0;
			}
			try
			{
				return Convert.ToDouble(d[key], CultureInfo.InvariantCulture);
			}
			catch
			{
				string s = Convert.ToString(d[key], CultureInfo.InvariantCulture).Replace(',', '.');
				double result;
				return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0.0;
			}
		}

		/// <summary>
		/// The whole body is in one catch-all. A malformed section stops the update at that point:
		/// controls filled before it keep their new values and later ones keep their old values.
		/// </summary>
		private void ApplyStateToUi(Dictionary<string, object> st)
		{
			try
			{
				Dictionary<string, object> metrics = (st.ContainsKey("metrics") ? (st["metrics"] as Dictionary<string, object>) : null);
				Dictionary<string, object> connections = (st.ContainsKey("connections") ? (st["connections"] as Dictionary<string, object>) : null);
				Dictionary<string, object> liveLots = (st.ContainsKey("live_lots") ? (st["live_lots"] as Dictionary<string, object>) : null);
				object[] funpayLots = ((liveLots != null && liveLots.ContainsKey("funpay")) ? AsObjectArray(liveLots["funpay"]) : new object[0]);
				object[] ggsellLots = ((liveLots != null && liveLots.ContainsKey("ggsell")) ? AsObjectArray(liveLots["ggsell"]) : new object[0]);
				Dictionary<string, object> warehouse = (st.ContainsKey("warehouse") ? (st["warehouse"] as Dictionary<string, object>) : null);
				object[] warehouseItems = ((warehouse != null && warehouse.ContainsKey("items")) ? AsObjectArray(warehouse["items"]) : new object[0]);
				object[] plugins = (st.ContainsKey("plugins") ? AsObjectArray(st["plugins"]) : new object[0]);
				object[] orders = (st.ContainsKey("orders") ? AsObjectArray(st["orders"]) : new object[0]);
				object[] chats = (st.ContainsKey("live_chats") ? AsObjectArray(st["live_chats"]) : new object[0]);
				int funpayCount = funpayLots.Length;
				int ggsellCount = ggsellLots.Length;
				int skuCount = warehouseItems.Length;
				// An empty or missing plugin list shows a fixed count of 60 instead of 0.
				int pluginCount = ((plugins.Length > 0) ? plugins.Length : 60);
				double netProfit = GetNum(metrics, "live_net_profit_rub");
				double grossRevenue = GetNum(metrics, "live_gross_revenue_rub");
				double localKeys = GetNum(metrics, "live_local_stock_total_keys");
				// The chart fields are written before Invalidate so the next paint of the revenue
				// panel reads this poll's numbers.
				_chartGrossRub = grossRevenue;
				_chartNetProfitRub = netProfit;
				_chartLotsCount = funpayCount + ggsellCount;
				_chartWhSkuCount = skuCount;
				_chartOrdersCount = orders.Length;
				if (_pnlRevenueChart != null)
				{
					_pnlRevenueChart.Invalidate();
				}
				_lblConnBadge.Text = "ОНЛАЙН • ЛОТОВ: " + (funpayCount + ggsellCount);
				_lblConnBadge.BackColor = Color.FromArgb(16, 48, 40);
				_lblConnBadge.ForeColor = Color.FromArgb(110, 231, 183);
				_valProfit.Text = netProfit.ToString("0", CultureInfo.InvariantCulture) + " ₽";
				_subProfit.Text = "Оборот продаж: " + grossRevenue.ToString("0", CultureInfo.InvariantCulture) + " ₽";
				_valLots.Text = funpayCount + ggsellCount + " активных лотов";
				_subLots.Text = "FunPay: " + funpayCount + " • GGSell: " + ggsellCount;
				_valPlugins.Text = pluginCount + " модулей";
				_subPlugins.Text = "Защищенный контейнер активен";
				bool funpayConnected = connections != null && connections.ContainsKey("funpay_connected") && Convert.ToBoolean(connections["funpay_connected"]);
				bool ggsellConnected = connections != null && connections.ContainsKey("ggsell_connected") && Convert.ToBoolean(connections["ggsell_connected"]);
				// Connected shows the account name (or the seller ID for GGSell), falling back to
				// "Онлайн" if the name is missing. Disconnected with lots shows the lot count, and
				// otherwise the ready-to-log-in text.
				_valFunPay.Text = (funpayConnected ? GetStr(connections, "funpay_user", "Онлайн") : ((funpayCount > 0) ? ("Лотов: " + funpayCount) : "Готов к входу"));
				_subFunPay.Text = "Живых лотов на витрине: " + funpayCount;
				_valGGSell.Text = (ggsellConnected ? ("ID " + GetStr(connections, "ggsell_seller_id", "Онлайн")) : ((ggsellCount > 0) ? ("Офферов: " + ggsellCount) : "Готов к входу"));
				_subGGSell.Text = "Живых офферов GGSell: " + ggsellCount;
				_valWarehouse.Text = skuCount + " SKU";
				_subWarehouse.Text = "Локальных ключей: " + localKeys.ToString("0", CultureInfo.InvariantCulture) + " шт.";
				_gridShowcase.Rows.Clear();
				foreach (object obj in funpayLots)
				{
					if (obj is Dictionary<string, object> lot)
					{
						// A lot without is_active counts as active. Plugins below use the opposite
						// rule, where a missing is_enabled counts as disabled.
						bool isActive = !lot.ContainsKey("is_active") || Convert.ToBoolean(lot["is_active"]);
						_gridShowcase.Rows.Add("FUNPAY", GetStr(lot, "lot_id", GetStr(lot, "id", "")), GetStr(lot, "title", ""), GetNum(lot, "price").ToString("0", CultureInfo.InvariantCulture) + " RUB", isActive ? "Активен" : "Пауза");
					}
				}
				foreach (object obj in ggsellLots)
				{
					if (obj is Dictionary<string, object> offer)
					{
						bool isActive = !offer.ContainsKey("is_active") || Convert.ToBoolean(offer["is_active"]);
						_gridShowcase.Rows.Add("GGSELL", GetStr(offer, "item_id", GetStr(offer, "id", "")), GetStr(offer, "title", ""), GetNum(offer, "price").ToString("0", CultureInfo.InvariantCulture) + " RUB", isActive ? "Активен" : "Пауза");
					}
				}
				_gridOrders.Rows.Clear();
				if (_gridRecentOrders != null)
				{
					_gridRecentOrders.Rows.Clear();
				}
				int recentCount = 0;
				foreach (object obj in orders)
				{
					// Orders whose test_mode reads as a positive number are skipped, so they are
					// absent from both order grids.
					if (!(obj is Dictionary<string, object> order) || GetNum(order, "test_mode") > 0.0)
					{
						continue;
					}
					string orderId = GetStr(order, "order_id");
					string platform = GetStr(order, "platform", "funpay").ToUpperInvariant();
					string buyer = GetStr(order, "buyer_username", "Покупатель");
					string title = GetStr(order, "order_title", GetStr(order, "sku"));
					string price = GetNum(order, "price").ToString("0", CultureInfo.InvariantCulture) + " " + GetStr(order, "currency", "RUB");
					string status = GetStr(order, "status");
					_gridOrders.Rows.Add(orderId, platform, buyer, title, price, status);
					// The recent-orders grid takes only the first 12 qualifying orders in server
					// order, while the full grid takes them all.
					if (_gridRecentOrders != null && recentCount < 12)
					{
						_gridRecentOrders.Rows.Add(orderId, platform, buyer, title, price, status);
						recentCount++;
					}
				}
				_gridWarehouse.Rows.Clear();
				foreach (object obj in warehouseItems)
				{
					if (obj is Dictionary<string, object> item)
					{
						_gridWarehouse.Rows.Add(GetStr(item, "sku"), GetStr(item, "title", GetStr(item, "sku")), GetStr(item, "category", "Цифровые товары"), GetNum(item, "local_keys_count").ToString("0", CultureInfo.InvariantCulture), GetNum(item, "retail_price_rub").ToString("0", CultureInfo.InvariantCulture) + " ₽");
					}
				}
				_gridSuppliers.Rows.Clear();
				object[] suppliers = (st.ContainsKey("suppliers") ? AsObjectArray(st["suppliers"]) : new object[0]);
				if (suppliers.Length > 0)
				{
					foreach (object obj in suppliers)
					{
						if (obj is Dictionary<string, object> supplier)
						{
							string providerType = GetStr(supplier, "provider_type", "universal_rest");
							// Suppliers of provider type local_mock_sandbox, in any letter case,
							// are hidden. A supplier with no provider type is shown as
							// universal_rest.
							if (!string.Equals(providerType, "local_mock_sandbox", StringComparison.OrdinalIgnoreCase))
							{
								_gridSuppliers.Rows.Add(GetStr(supplier, "supplier_id", GetStr(supplier, "id", "")), GetStr(supplier, "name"), providerType, GetNum(supplier, "balance").ToString("0.00", CultureInfo.InvariantCulture) + " " + GetStr(supplier, "currency", "RUB"), (!supplier.ContainsKey("is_enabled") || Convert.ToBoolean(supplier["is_enabled"])) ? "Активен" : "Отключен", GetStr(supplier, "tg_contact", "—"));
							}
						}
					}
				}
				// The donor grid is filled only while both the donor list and the grid are empty,
				// so after the first non-empty fill later polls never add to it. Only lots with a
				// donor_url are taken.
				if (_donorLotItems.Count == 0 && _gridDonors.Rows.Count == 0 && funpayLots.Length != 0)
				{
					foreach (object obj in funpayLots)
					{
						if (!(obj is Dictionary<string, object> lot) || string.IsNullOrEmpty(GetStr(lot, "donor_url")))
						{
							continue;
						}
						_donorLotItems.Add(lot);
						_gridDonors.Rows.Add("FUNPAY", "Клон витрины", GetStr(lot, "lot_id"), GetStr(lot, "title"), GetNum(lot, "price").ToString("0", CultureInfo.InvariantCulture) + " ₽", GetStr(lot, "category", "Витрина"));
					}
				}
				_gridPlugins.Rows.Clear();
				foreach (object obj in plugins)
				{
					if (obj is Dictionary<string, object> plugin)
					{
						bool isEnabled = plugin.ContainsKey("is_enabled") && Convert.ToBoolean(plugin["is_enabled"]);
						_gridPlugins.Rows.Add(GetStr(plugin, "plugin_id"), GetStr(plugin, "name"), GetStr(plugin, "category"), isEnabled ? "ВКЛЮЧЕН" : "ОЖИДАНИЕ OPT-IN", GetNum(plugin, "executions_count").ToString("0", CultureInfo.InvariantCulture));
					}
				}
				// Env fields are copied into the form on the first state that carries env_state.
				// The flag is set even when that state has no fields, so later polls never
				// overwrite what the user typed.
				if (!_envFieldsLoadedOnce && st.ContainsKey("env_state"))
				{
					Dictionary<string, object> envState = st["env_state"] as Dictionary<string, object>;
					object[] envFields = ((envState != null && envState.ContainsKey("fields")) ? AsObjectArray(envState["fields"]) : new object[0]);
					foreach (object obj in envFields)
					{
						if (obj is Dictionary<string, object> field)
						{
							string key = GetStr(field, "key");
							string value = GetStr(field, "value");
							// User agent and seller ID are filled only into empty boxes, while the
							// fee fields and the auto-raise box take the server value
							// unconditionally on that first load.
							if (key == "FUNPAY_USER_AGENT" && _txtEnvFpUa != null && string.IsNullOrEmpty(_txtEnvFpUa.Text))
							{
								_txtEnvFpUa.Text = value;
							}
							else if (key == "GGSELL_SELLER_ID" && _txtEnvGgSellerId != null && string.IsNullOrEmpty(_txtEnvGgSellerId.Text))
							{
								_txtEnvGgSellerId.Text = value;
							}
							else if (key == "FUNPAY_FEE_FRACTION" && _txtEnvFpFee != null)
							{
								_txtEnvFpFee.Text = value;
							}
							else if (key == "GGSELL_FEE_FRACTION" && _txtEnvGgFee != null)
							{
								_txtEnvGgFee.Text = value;
							}
							else if (key == "FUNPAY_AUTO_RAISE_ENABLED" && _chkEnvAutoRaise != null)
							{
								// Only "true" in any case or "1" checks the box, and any other
								// value, including empty, unchecks it.
								_chkEnvAutoRaise.Checked = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";
							}
						}
					}
					_envFieldsLoadedOnce = true;
				}
				// The signature joins each chat's id and preview as "id:preview|". For chats
				// a/"hi" and b/"ok" it is "a:hi|b:ok|". An unchanged signature skips the rebuild,
				// so the list and its selection are not reset on every poll.
				StringBuilder signatureBuilder = new StringBuilder();
				foreach (object obj in chats)
				{
					if (obj is Dictionary<string, object> chat)
					{
						signatureBuilder.Append(GetStr(chat, "chat_id")).Append(':').Append(GetStr(chat, "preview", GetStr(chat, "last_message_text")))
							.Append('|');
					}
				}
				string signature = signatureBuilder.ToString();
				if (signature != _lastChatsSignature)
				{
					_lastChatsSignature = signature;
					// The selection is found again by chat_id rather than by index, because the
					// list is rebuilt and chats may have moved.
					string selectedChatId = ((_selectedChat != null) ? GetStr(_selectedChat, "chat_id", "") : "");
					int selectedIndex = -1;
					_chatItems.Clear();
					_lstChats.Items.Clear();
					for (int i = 0; i < chats.Length; i++)
					{
						if (chats[i] is Dictionary<string, object> item)
						{
							// Only dictionary entries are added, and _chatItems and the list box
							// get them in the same order, which keeps OnChatSelected's index
							// lookup valid.
							_chatItems.Add(item);
							string chatId = GetStr(item, "chat_id");
							if (!string.IsNullOrEmpty(selectedChatId) && chatId == selectedChatId)
							{
								selectedIndex = _chatItems.Count - 1;
							}
							string platform = GetStr(item, "platform", "funpay").ToUpperInvariant();
							string name = GetStr(item, "name", GetStr(item, "buyer_username", chatId));
							string preview = GetStr(item, "preview", GetStr(item, "last_message_text", "Диалог"));
							_lstChats.Items.Add("[" + platform + "] " + name + " — " + preview);
						}
					}
					if (selectedIndex >= 0 && selectedIndex < _lstChats.Items.Count)
					{
						_lstChats.SelectedIndex = selectedIndex;
					}
				}
				Dictionary<string, object> ota = (st.ContainsKey("ota") ? (st["ota"] as Dictionary<string, object>) : null);
				if (ota != null)
				{
					bool updateAvailable = ota.ContainsKey("update_available") && Convert.ToBoolean(ota["update_available"]);
					// The fallback arguments are evaluated eagerly, so GetInstalledPayloadVersion
					// runs on every poll that has an ota section, even when current_version is
					// present.
					string targetVersion = GetStr(ota, "target_version", GetStr(ota, "latest_version", EmbeddedPayloadVersion)).Trim();
					string currentVersion = GetStr(ota, "current_version", Program.GetInstalledPayloadVersion(_workDir)).Trim();
					// The lock modal appears only when the server flags an update, the target
					// compares higher than the current version, and the target is not the version
					// in _lastAppliedOtaVer.
					if (updateAvailable && Program.CompareVersionStrings(targetVersion, currentVersion) > 0 && !string.Equals(_lastAppliedOtaVer, targetVersion, StringComparison.OrdinalIgnoreCase))
					{
						ShowOtaLockModal(targetVersion, GetStr(ota, "changelog", "Обязательное критическое обновление системы безопасности и синхронизации."));
					}
					else if (_pnlOtaLock != null && _pnlOtaLock.Visible)
					{
						_isOtaLockActive = false;
						_pnlOtaLock.Visible = false;
					}
				}
			}
			catch
			{
			}
		}

		private void OnChatSelected(object sender, EventArgs e)
		{
			try
			{
				int selectedIndex = _lstChats.SelectedIndex;
				// Indexes outside _chatItems, including -1 when nothing is selected, are ignored.
				if (selectedIndex < 0 || selectedIndex >= _chatItems.Count)
				{
					return;
				}
				_selectedChat = _chatItems[selectedIndex];
				string buyer = GetStr(_selectedChat, "buyer_username", GetStr(_selectedChat, "name"));
				string plat = GetStr(_selectedChat, "platform", "funpay").ToUpperInvariant();
				string chatId = GetStr(_selectedChat, "chat_id");
				string inv = GetStr(_selectedChat, "invoice_id");
				_lblActiveChatHeader.Text = "[" + plat + "] Диалог с покупателем: " + buyer + " (ID: " + chatId + ")";
				// The message box is cleared at once, so the old dialog does not stay visible
				// while the history loads.
				_rtbMessages.Clear();
				ThreadPool.QueueUserWorkItem(delegate
				{
					try
					{
						// Every query value is escaped, so ids or names with spaces, "&" or
						// Cyrillic letters reach the server intact. The platform is sent
						// lowercase.
						string url = _activeBaseUrl + "/api/public/mobile/chats/history?chat_id=" + Uri.EscapeDataString(chatId) + "&platform=" + Uri.EscapeDataString(plat.ToLowerInvariant()) + "&buyer_username=" + Uri.EscapeDataString(buyer) + "&invoice_id=" + Uri.EscapeDataString(inv);
						string historyJson = HttpGetJson(url);
						if (!string.IsNullOrEmpty(historyJson))
						{
							Dictionary<string, object> history = _json.Deserialize<Dictionary<string, object>>(historyJson);
							object[] msgs = ((history != null && history.ContainsKey("messages")) ? AsObjectArray(history["messages"]) : new object[0]);
							// An empty or failed history leaves the box cleared. Nothing is shown
							// for it.
							if (msgs.Length != 0)
							{
								Invoke(new Action(delegate
								{
									_rtbMessages.Clear();
									foreach (object obj in msgs)
									{
										if (obj is Dictionary<string, object> message)
										{
											string author = GetStr(message, "sender", GetStr(message, "author", "Сообщение"));
											string body = GetStr(message, "text", GetStr(message, "content", ""));
											string time = GetStr(message, "time", "");
											// SelectionColor is set before each AppendText so the
											// appended text takes that color. Authors whose name
											// contains either of the two substrings, ignoring
											// case, get the first color, and all others get the
											// second.
											_rtbMessages.SelectionColor = ((author.IndexOf("продавец", StringComparison.OrdinalIgnoreCase) >= 0 || author.IndexOf("вы", StringComparison.OrdinalIgnoreCase) >= 0) ? Color.FromArgb(129, 140, 248) : Color.FromArgb(110, 231, 183));
											_rtbMessages.AppendText(author + (string.IsNullOrEmpty(time) ? "" : (" (" + time + ")")) + ":\n");
											_rtbMessages.SelectionColor = Color.FromArgb(240, 242, 250);
											_rtbMessages.AppendText(body + "\n\n");
										}
									}
									// The caret moves to the end and the box scrolls there, so the
									// newest message is visible.
									_rtbMessages.SelectionStart = _rtbMessages.TextLength;
									_rtbMessages.ScrollToCaret();
								}));
							}
						}
					}
					catch
					{
					}
				});
			}
			catch
			{
			}
		}

		private void SendSelectedChatMessage()
		{
			if (_selectedChat == null)
			{
				return;
			}
			// Nothing happens without a selected chat or with only whitespace, and in that case
			// the reply box keeps its text.
			string text = (_txtChatReply.Text ?? "").Trim();
			if (!string.IsNullOrEmpty(text))
			{
				_txtChatReply.Text = "";
				string platform = GetStr(_selectedChat, "platform", "funpay");
				string chatId = GetStr(_selectedChat, "chat_id");
				string buyer = GetStr(_selectedChat, "buyer_username", GetStr(_selectedChat, "name"));
				string invoiceId = GetStr(_selectedChat, "invoice_id");
				// The platform is sent as stored on the chat item, not uppercased as in the
				// header.
				string body = _json.Serialize(new Dictionary<string, object> { ["platform"] = platform, ["chat_id"] = chatId, ["buyer_username"] = buyer, ["invoice_id"] = invoiceId, ["text"] = text });
				TriggerApiPostAsync("/api/public/mobile/chats/send", body, "Ответ отправлен покупателю " + buyer);
				// Running the selection handler again fetches the chat history anew. It reads the
				// list box's current index, so it returns early if that no longer points into
				// _chatItems.
				OnChatSelected(this, EventArgs.Empty);
			}
		}

		private void OnDesktopFormClosing(object sender, FormClosingEventArgs e)
		{
			try
			{
				// Stopping the timer prevents new polls. A refresh already queued may still call
				// Invoke, which those calls guard against.
				if (_pollTimer != null)
				{
					_pollTimer.Stop();
				}
				if (_trayIcon != null)
				{
					// The tray icon is hidden so it does not stay in the notification area after
					// the form closes.
					_trayIcon.Visible = false;
				}
			}
			catch
			{
			}
		}

		private void OnPollTimerTick(object sender, EventArgs e)
		{
			// Each tick queues a new background refresh, whether or not an earlier one has
			// finished.
			RefreshHubDataAsync();
		}

		private void OnDesktopFormShown(object sender, EventArgs e)
		{
			// The first refresh runs at once, so data appears without waiting one timer interval.
			RefreshHubDataAsync();
			_pollTimer.Start();
		}
	}
}
