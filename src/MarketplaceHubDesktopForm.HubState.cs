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
			string raw = (_txtBrowserCurlRaw != null ? _txtBrowserCurlRaw.Text : "").Trim();
			if (string.IsNullOrEmpty(raw))
			{
				if (_lblEnvSaveStatus != null)
				{
					_lblEnvSaveStatus.Text = "Вставьте команду Copy as cURL / fetch из браузера.";
				}
				return;
			}
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					string raw2 = HttpPostJson(_activeBaseUrl.TrimEnd('/') + "/api/dashboard/env/parse-browser", _json.Serialize(new Dictionary<string, object> { ["raw_input"] = raw }));
					Dictionary<string, object> dictionary = _json.Deserialize<Dictionary<string, object>>(raw2 ?? "{}");
					Dictionary<string, object> dictionary2 = ((dictionary != null && dictionary.ContainsKey("extracted_values")) ? (dictionary["extracted_values"] as Dictionary<string, object>) : null);
					if (dictionary2 == null && dictionary != null && dictionary.ContainsKey("extracted_preview"))
					{
						dictionary2 = dictionary["extracted_preview"] as Dictionary<string, object>;
					}
					Invoke(new Action(delegate
					{
						bool filled = false;
						if (dictionary2 != null)
						{
							string str = GetStr(dictionary2, "FUNPAY_GOLDEN_KEY", "");
							string str2 = GetStr(dictionary2, "FUNPAY_USER_AGENT", "");
							string str3 = GetStr(dictionary2, "GGSELL_API_KEY", "");
							if (!string.IsNullOrEmpty(str) && !str.Contains("..."))
							{
								_txtEnvFpKey.Text = str;
								filled = true;
							}
							if (!string.IsNullOrEmpty(str2) && !str2.Contains("..."))
							{
								_txtEnvFpUa.Text = str2;
								filled = true;
							}
							if (!string.IsNullOrEmpty(str3) && !str3.Contains("..."))
							{
								_txtEnvGgKey.Text = str3;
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
					Exception ex2 = ex;
					try
					{
						Invoke(new Action(delegate
						{
							if (_lblEnvSaveStatus != null)
							{
								_lblEnvSaveStatus.Text = "Ошибка разбора cURL: " + ex2.Message;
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
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			if (_txtEnvFpKey != null && !string.IsNullOrWhiteSpace(_txtEnvFpKey.Text) && !_txtEnvFpKey.Text.Contains("..."))
			{
				dictionary["FUNPAY_GOLDEN_KEY"] = _txtEnvFpKey.Text.Trim();
			}
			if (_txtEnvFpUa != null && !string.IsNullOrWhiteSpace(_txtEnvFpUa.Text))
			{
				dictionary["FUNPAY_USER_AGENT"] = _txtEnvFpUa.Text.Trim();
			}
			if (_txtEnvGgKey != null && !string.IsNullOrWhiteSpace(_txtEnvGgKey.Text) && !_txtEnvGgKey.Text.Contains("..."))
			{
				dictionary["GGSELL_API_KEY"] = _txtEnvGgKey.Text.Trim();
			}
			if (_txtEnvGgSellerId != null && !string.IsNullOrWhiteSpace(_txtEnvGgSellerId.Text))
			{
				dictionary["GGSELL_SELLER_ID"] = _txtEnvGgSellerId.Text.Trim();
			}
			if (_txtEnvFpFee != null && !string.IsNullOrWhiteSpace(_txtEnvFpFee.Text))
			{
				dictionary["FUNPAY_FEE_FRACTION"] = _txtEnvFpFee.Text.Trim();
			}
			if (_txtEnvGgFee != null && !string.IsNullOrWhiteSpace(_txtEnvGgFee.Text))
			{
				dictionary["GGSELL_FEE_FRACTION"] = _txtEnvGgFee.Text.Trim();
			}
			if (_chkEnvAutoRaise != null)
			{
				dictionary["FUNPAY_AUTO_RAISE_ENABLED"] = (_chkEnvAutoRaise.Checked ? "true" : "false");
			}
			string body = _json.Serialize(new Dictionary<string, object> { ["updates"] = dictionary });
			if (_lblEnvSaveStatus != null)
			{
				_lblEnvSaveStatus.Text = "Сохранение настроек .env и переподключение контуров...";
			}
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
					string text = HttpGetJson(_activeBaseUrl + "/api/dashboard/state") ?? throw new WebException("Hub is offline");
					if (!string.IsNullOrEmpty(text))
					{
						Dictionary<string, object> state = _json.Deserialize<Dictionary<string, object>>(text);
						if (state != null)
						{
							Action action = null;
							if (action == null)
							{
								action = delegate
								{
									ApplyStateToUi(state);
								};
							}
							Invoke(action);
						}
					}
				}
				catch
				{
					Action action2 = null;
					if (action2 == null)
					{
						action2 = delegate
						{
							_lblConnBadge.Text = "ОФФЛАЙН • ОШИБКА";
							_lblConnBadge.BackColor = Color.FromArgb(60, 20, 25);
							_lblConnBadge.ForeColor = Color.FromArgb(248, 113, 113);
						};
					}
					try
					{
						Invoke(action2);
					}
					catch
					{
					}
				}
			});
		}

		private static string HttpGetJson(string url)
		{
			try
			{
				HttpWebRequest obj = (HttpWebRequest)WebRequest.Create(url);
				obj.Method = "GET";
				obj.Timeout = 8000;
				using HttpWebResponse httpWebResponse = (HttpWebResponse)obj.GetResponse();
				using StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8);
				return streamReader.ReadToEnd();
			}
			catch
			{
				return null;
			}
		}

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
				object[] array2 = new object[collection.Count];
				collection.CopyTo(array2, 0);
				return array2;
			}
			return new object[0];
		}

		private static string GetStr(Dictionary<string, object> d, string key, string defVal = "")
		{
			if (d == null || !d.ContainsKey(key) || d[key] == null)
			{
				return defVal;
			}
			return Convert.ToString(d[key]);
		}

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

		private void ApplyStateToUi(Dictionary<string, object> st)
		{
			try
			{
				Dictionary<string, object> dictionary = (st.ContainsKey("metrics") ? (st["metrics"] as Dictionary<string, object>) : null);
				Dictionary<string, object> dictionary2 = (st.ContainsKey("connections") ? (st["connections"] as Dictionary<string, object>) : null);
				Dictionary<string, object> dictionary3 = (st.ContainsKey("live_lots") ? (st["live_lots"] as Dictionary<string, object>) : null);
				object[] array = ((dictionary3 != null && dictionary3.ContainsKey("funpay")) ? AsObjectArray(dictionary3["funpay"]) : new object[0]);
				object[] array2 = ((dictionary3 != null && dictionary3.ContainsKey("ggsell")) ? AsObjectArray(dictionary3["ggsell"]) : new object[0]);
				Dictionary<string, object> dictionary4 = (st.ContainsKey("warehouse") ? (st["warehouse"] as Dictionary<string, object>) : null);
				object[] array3 = ((dictionary4 != null && dictionary4.ContainsKey("items")) ? AsObjectArray(dictionary4["items"]) : new object[0]);
				object[] array4 = (st.ContainsKey("plugins") ? AsObjectArray(st["plugins"]) : new object[0]);
				object[] array5 = (st.ContainsKey("orders") ? AsObjectArray(st["orders"]) : new object[0]);
				object[] array6 = (st.ContainsKey("live_chats") ? AsObjectArray(st["live_chats"]) : new object[0]);
				int num = array.Length;
				int num2 = array2.Length;
				int num3 = array3.Length;
				int num4 = ((array4.Length > 0) ? array4.Length : 60);
				double num5 = GetNum(dictionary, "live_net_profit_rub");
				double num6 = GetNum(dictionary, "live_gross_revenue_rub");
				double num7 = GetNum(dictionary, "live_local_stock_total_keys");
				_chartGrossRub = num6;
				_chartNetProfitRub = num5;
				_chartLotsCount = num + num2;
				_chartWhSkuCount = num3;
				_chartOrdersCount = array5.Length;
				if (_pnlRevenueChart != null)
				{
					_pnlRevenueChart.Invalidate();
				}
				_lblConnBadge.Text = "ОНЛАЙН • ЛОТОВ: " + (num + num2);
				_lblConnBadge.BackColor = Color.FromArgb(16, 48, 40);
				_lblConnBadge.ForeColor = Color.FromArgb(110, 231, 183);
				_valProfit.Text = num5.ToString("0", CultureInfo.InvariantCulture) + " ₽";
				_subProfit.Text = "Оборот продаж: " + num6.ToString("0", CultureInfo.InvariantCulture) + " ₽";
				_valLots.Text = num + num2 + " активных лотов";
				_subLots.Text = "FunPay: " + num + " • GGSell: " + num2;
				_valPlugins.Text = num4 + " модулей";
				_subPlugins.Text = "Защищенный контейнер активен";
				bool flag = dictionary2 != null && dictionary2.ContainsKey("funpay_connected") && Convert.ToBoolean(dictionary2["funpay_connected"]);
				bool flag2 = dictionary2 != null && dictionary2.ContainsKey("ggsell_connected") && Convert.ToBoolean(dictionary2["ggsell_connected"]);
				_valFunPay.Text = (flag ? GetStr(dictionary2, "funpay_user", "Онлайн") : ((num > 0) ? ("Лотов: " + num) : "Готов к входу"));
				_subFunPay.Text = "Живых лотов на витрине: " + num;
				_valGGSell.Text = (flag2 ? ("ID " + GetStr(dictionary2, "ggsell_seller_id", "Онлайн")) : ((num2 > 0) ? ("Офферов: " + num2) : "Готов к входу"));
				_subGGSell.Text = "Живых офферов GGSell: " + num2;
				_valWarehouse.Text = num3 + " SKU";
				_subWarehouse.Text = "Локальных ключей: " + num7.ToString("0", CultureInfo.InvariantCulture) + " шт.";
				_gridShowcase.Rows.Clear();
				object[] array7 = array;
				foreach (object obj in array7)
				{
					if (obj is Dictionary<string, object> dictionary7)
					{
						bool flag5 = !dictionary7.ContainsKey("is_active") || Convert.ToBoolean(dictionary7["is_active"]);
						_gridShowcase.Rows.Add("FUNPAY", GetStr(dictionary7, "lot_id", GetStr(dictionary7, "id", "")), GetStr(dictionary7, "title", ""), GetNum(dictionary7, "price").ToString("0", CultureInfo.InvariantCulture) + " RUB", flag5 ? "Активен" : "Пауза");
					}
				}
				object[] array8 = array2;
				foreach (object obj2 in array8)
				{
					if (obj2 is Dictionary<string, object> dictionary8)
					{
						bool flag6 = !dictionary8.ContainsKey("is_active") || Convert.ToBoolean(dictionary8["is_active"]);
						_gridShowcase.Rows.Add("GGSELL", GetStr(dictionary8, "item_id", GetStr(dictionary8, "id", "")), GetStr(dictionary8, "title", ""), GetNum(dictionary8, "price").ToString("0", CultureInfo.InvariantCulture) + " RUB", flag6 ? "Активен" : "Пауза");
					}
				}
				_gridOrders.Rows.Clear();
				if (_gridRecentOrders != null)
				{
					_gridRecentOrders.Rows.Clear();
				}
				int num8 = 0;
				object[] array9 = array5;
				foreach (object obj3 in array9)
				{
					if (!(obj3 is Dictionary<string, object> dictionary9) || GetNum(dictionary9, "test_mode") > 0.0)
					{
						continue;
					}
					string str = GetStr(dictionary9, "order_id");
					string str2 = GetStr(dictionary9, "platform", "funpay").ToUpperInvariant();
					string str3 = GetStr(dictionary9, "buyer_username", "Покупатель");
					string str4 = GetStr(dictionary9, "order_title", GetStr(dictionary9, "sku"));
					string str5 = GetNum(dictionary9, "price").ToString("0", CultureInfo.InvariantCulture) + " " + GetStr(dictionary9, "currency", "RUB");
					string str6 = GetStr(dictionary9, "status");
					_gridOrders.Rows.Add(str, str2, str3, str4, str5, str6);
					if (_gridRecentOrders != null && num8 < 12)
					{
						_gridRecentOrders.Rows.Add(str, str2, str3, str4, str5, str6);
						num8++;
					}
				}
				_gridWarehouse.Rows.Clear();
				object[] array10 = array3;
				foreach (object obj4 in array10)
				{
					if (obj4 is Dictionary<string, object> dictionary10)
					{
						_gridWarehouse.Rows.Add(GetStr(dictionary10, "sku"), GetStr(dictionary10, "title", GetStr(dictionary10, "sku")), GetStr(dictionary10, "category", "Цифровые товары"), GetNum(dictionary10, "local_keys_count").ToString("0", CultureInfo.InvariantCulture), GetNum(dictionary10, "retail_price_rub").ToString("0", CultureInfo.InvariantCulture) + " ₽");
					}
				}
				_gridSuppliers.Rows.Clear();
				object[] array11 = (st.ContainsKey("suppliers") ? AsObjectArray(st["suppliers"]) : new object[0]);
				if (array11.Length > 0)
				{
					object[] array12 = array11;
					foreach (object obj5 in array12)
					{
						if (obj5 is Dictionary<string, object> dictionary11)
						{
							string str7 = GetStr(dictionary11, "provider_type", "universal_rest");
							if (!string.Equals(str7, "local_mock_sandbox", StringComparison.OrdinalIgnoreCase))
							{
								_gridSuppliers.Rows.Add(GetStr(dictionary11, "supplier_id", GetStr(dictionary11, "id", "")), GetStr(dictionary11, "name"), str7, GetNum(dictionary11, "balance").ToString("0.00", CultureInfo.InvariantCulture) + " " + GetStr(dictionary11, "currency", "RUB"), (!dictionary11.ContainsKey("is_enabled") || Convert.ToBoolean(dictionary11["is_enabled"])) ? "Активен" : "Отключен", GetStr(dictionary11, "tg_contact", "—"));
							}
						}
					}
				}
				if (_donorLotItems.Count == 0 && _gridDonors.Rows.Count == 0 && array.Length != 0)
				{
					array9 = array;
					foreach (object obj6 in array9)
					{
						if (!(obj6 is Dictionary<string, object> dictionary12) || string.IsNullOrEmpty(GetStr(dictionary12, "donor_url")))
						{
							continue;
						}
						_donorLotItems.Add(dictionary12);
						_gridDonors.Rows.Add("FUNPAY", "Клон витрины", GetStr(dictionary12, "lot_id"), GetStr(dictionary12, "title"), GetNum(dictionary12, "price").ToString("0", CultureInfo.InvariantCulture) + " ₽", GetStr(dictionary12, "category", "Витрина"));
					}
				}
				_gridPlugins.Rows.Clear();
				object[] array14 = array4;
				foreach (object obj7 in array14)
				{
					if (obj7 is Dictionary<string, object> dictionary14)
					{
						bool flag7 = dictionary14.ContainsKey("is_enabled") && Convert.ToBoolean(dictionary14["is_enabled"]);
						_gridPlugins.Rows.Add(GetStr(dictionary14, "plugin_id"), GetStr(dictionary14, "name"), GetStr(dictionary14, "category"), flag7 ? "ВКЛЮЧЕН" : "ОЖИДАНИЕ OPT-IN", GetNum(dictionary14, "executions_count").ToString("0", CultureInfo.InvariantCulture));
					}
				}
				if (!_envFieldsLoadedOnce && st.ContainsKey("env_state"))
				{
					Dictionary<string, object> dictionary17 = st["env_state"] as Dictionary<string, object>;
					object[] array15 = ((dictionary17 != null && dictionary17.ContainsKey("fields")) ? AsObjectArray(dictionary17["fields"]) : new object[0]);
					object[] array16 = array15;
					foreach (object obj8 in array16)
					{
						if (obj8 is Dictionary<string, object> dictionary18)
						{
							string text = GetStr(dictionary18, "key");
							string text2 = GetStr(dictionary18, "value");
							if (text == "FUNPAY_USER_AGENT" && _txtEnvFpUa != null && string.IsNullOrEmpty(_txtEnvFpUa.Text))
							{
								_txtEnvFpUa.Text = text2;
							}
							else if (text == "GGSELL_SELLER_ID" && _txtEnvGgSellerId != null && string.IsNullOrEmpty(_txtEnvGgSellerId.Text))
							{
								_txtEnvGgSellerId.Text = text2;
							}
							else if (text == "FUNPAY_FEE_FRACTION" && _txtEnvFpFee != null)
							{
								_txtEnvFpFee.Text = text2;
							}
							else if (text == "GGSELL_FEE_FRACTION" && _txtEnvGgFee != null)
							{
								_txtEnvGgFee.Text = text2;
							}
							else if (text == "FUNPAY_AUTO_RAISE_ENABLED" && _chkEnvAutoRaise != null)
							{
								_chkEnvAutoRaise.Checked = string.Equals(text2, "true", StringComparison.OrdinalIgnoreCase) || text2 == "1";
							}
						}
					}
					_envFieldsLoadedOnce = true;
				}
				StringBuilder stringBuilder = new StringBuilder();
				object[] array17 = array6;
				foreach (object obj9 in array17)
				{
					if (obj9 is Dictionary<string, object> dictionary19)
					{
						stringBuilder.Append(GetStr(dictionary19, "chat_id")).Append(':').Append(GetStr(dictionary19, "preview", GetStr(dictionary19, "last_message_text")))
							.Append('|');
					}
				}
				string text3 = stringBuilder.ToString();
				if (text3 != _lastChatsSignature)
				{
					_lastChatsSignature = text3;
					string text4 = ((_selectedChat != null) ? GetStr(_selectedChat, "chat_id", "") : "");
					int num9 = -1;
					_chatItems.Clear();
					_lstChats.Items.Clear();
					for (int l = 0; l < array6.Length; l++)
					{
						if (array6[l] is Dictionary<string, object> item)
						{
							_chatItems.Add(item);
							string str8 = GetStr(item, "chat_id");
							if (!string.IsNullOrEmpty(text4) && str8 == text4)
							{
								num9 = _chatItems.Count - 1;
							}
							string str9 = GetStr(item, "platform", "funpay").ToUpperInvariant();
							string str10 = GetStr(item, "name", GetStr(item, "buyer_username", str8));
							string str11 = GetStr(item, "preview", GetStr(item, "last_message_text", "Диалог"));
							_lstChats.Items.Add("[" + str9 + "] " + str10 + " — " + str11);
						}
					}
					if (num9 >= 0 && num9 < _lstChats.Items.Count)
					{
						_lstChats.SelectedIndex = num9;
					}
				}
				Dictionary<string, object> dictionary20 = (st.ContainsKey("ota") ? (st["ota"] as Dictionary<string, object>) : null);
				if (dictionary20 != null)
				{
					bool flag8 = dictionary20.ContainsKey("update_available") && Convert.ToBoolean(dictionary20["update_available"]);
					string str12 = GetStr(dictionary20, "target_version", GetStr(dictionary20, "latest_version", EmbeddedPayloadVersion)).Trim();
					string str13 = GetStr(dictionary20, "current_version", Program.GetInstalledPayloadVersion(_workDir)).Trim();
					if (flag8 && Program.CompareVersionStrings(str12, str13) > 0 && !string.Equals(_lastAppliedOtaVer, str12, StringComparison.OrdinalIgnoreCase))
					{
						ShowOtaLockModal(str12, GetStr(dictionary20, "changelog", "Обязательное критическое обновление системы безопасности и синхронизации."));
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
				_rtbMessages.Clear();
				ThreadPool.QueueUserWorkItem(delegate
				{
					try
					{
						string url = _activeBaseUrl + "/api/public/mobile/chats/history?chat_id=" + Uri.EscapeDataString(chatId) + "&platform=" + Uri.EscapeDataString(plat.ToLowerInvariant()) + "&buyer_username=" + Uri.EscapeDataString(buyer) + "&invoice_id=" + Uri.EscapeDataString(inv);
						string text = HttpGetJson(url);
						if (!string.IsNullOrEmpty(text))
						{
							Dictionary<string, object> dictionary = _json.Deserialize<Dictionary<string, object>>(text);
							object[] msgs = ((dictionary != null && dictionary.ContainsKey("messages")) ? AsObjectArray(dictionary["messages"]) : new object[0]);
							if (msgs.Length != 0)
							{
								Action action = null;
								if (action == null)
								{
									action = delegate
									{
										_rtbMessages.Clear();
										object[] array = msgs;
										foreach (object obj in array)
										{
											if (obj is Dictionary<string, object> dictionary2)
											{
												string str = GetStr(dictionary2, "sender", GetStr(dictionary2, "author", "Сообщение"));
												string str2 = GetStr(dictionary2, "text", GetStr(dictionary2, "content", ""));
												string str3 = GetStr(dictionary2, "time", "");
												_rtbMessages.SelectionColor = ((str.IndexOf("продавец", StringComparison.OrdinalIgnoreCase) >= 0 || str.IndexOf("вы", StringComparison.OrdinalIgnoreCase) >= 0) ? Color.FromArgb(129, 140, 248) : Color.FromArgb(110, 231, 183));
												_rtbMessages.AppendText(str + (string.IsNullOrEmpty(str3) ? "" : (" (" + str3 + ")")) + ":\n");
												_rtbMessages.SelectionColor = Color.FromArgb(240, 242, 250);
												_rtbMessages.AppendText(str2 + "\n\n");
											}
										}
										_rtbMessages.SelectionStart = _rtbMessages.TextLength;
										_rtbMessages.ScrollToCaret();
									};
								}
								Invoke(action);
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
			string text = (_txtChatReply.Text ?? "").Trim();
			if (!string.IsNullOrEmpty(text))
			{
				_txtChatReply.Text = "";
				string text2 = GetStr(_selectedChat, "platform", "funpay");
				string text3 = GetStr(_selectedChat, "chat_id");
				string text4 = GetStr(_selectedChat, "buyer_username", GetStr(_selectedChat, "name"));
				string text5 = GetStr(_selectedChat, "invoice_id");
				string body = _json.Serialize(new Dictionary<string, object> { ["platform"] = text2, ["chat_id"] = text3, ["buyer_username"] = text4, ["invoice_id"] = text5, ["text"] = text });
				TriggerApiPostAsync("/api/public/mobile/chats/send", body, "Ответ отправлен покупателю " + text4);
				OnChatSelected(this, EventArgs.Empty);
			}
		}

		private void OnDesktopFormClosing(object sender, FormClosingEventArgs e)
		{
			try
			{
				if (_pollTimer != null)
				{
					_pollTimer.Stop();
				}
				if (_trayIcon != null)
				{
					_trayIcon.Visible = false;
				}
			}
			catch
			{
			}
		}

		private void OnPollTimerTick(object sender, EventArgs e)
		{
			RefreshHubDataAsync();
		}

		private void OnDesktopFormShown(object sender, EventArgs e)
		{
			RefreshHubDataAsync();
			_pollTimer.Start();
		}
	}
}
