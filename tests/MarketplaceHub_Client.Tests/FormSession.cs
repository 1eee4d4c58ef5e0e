using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MarketplaceHubClient.Tests
{
    // The control centre as Main makes it: a workspace from --extract-only, its gateway on a free port, the form on an STA thread.
    internal sealed class FormSession : IDisposable
    {
        public static readonly Type FormType = TestHub.Program.GetNestedType("MarketplaceHubDesktopForm", BindingFlags.NonPublic);
        private static Control _ui;
        private static readonly StringWriter ConsoleLog = new StringWriter();

        public readonly string Dir;
        public readonly string Url;
        public readonly Form Form;
        public Process Gateway;

        public FormSession(Action<string> prepareWorkspace = null)
        {
            if (_ui == null)
            {
                ManualResetEvent ready = new ManualResetEvent(false);
                Thread thread = new Thread(delegate ()
                {
                    _ui = new Control();
                    _ui.CreateControl();
                    ready.Set();
                    Application.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.WaitOne();
                Console.SetOut(TextWriter.Synchronized(ConsoleLog));
            }

            int port = TestHub.FreePort();
            Dir = TestHub.Extract(TestHub.NewDir(), port);
            prepareWorkspace?.Invoke(Dir);
            Url = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("HUB_OTA_SERVER_URL", Url);
            Gateway = TestHub.StartGateway(Dir, port);
            Form = Ui(delegate ()
            {
                Form form = (Form)Activator.CreateInstance(FormType, Dir, Url, null);
                form.Show();
                return form;
            });
            WaitFor(() => Field<Label>("_lblConnBadge").Text.StartsWith("ОНЛАЙН"));
        }

        public T Ui<T>(Func<T> func)
        {
            return (T)_ui.Invoke(func);
        }

        public void Ui(Action action)
        {
            _ui.Invoke(action);
        }

        public T Field<T>(string name)
        {
            return (T)FormType.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void WaitFor(Func<bool> condition, string what = "condition")
        {
            for (int i = 0; i < 100; i++)
            {
                if (Ui(condition)) return;
                Thread.Sleep(200);
            }
            Assert.Fail("timed out waiting for " + what);
        }

        public string Log
        {
            get { return ConsoleLog.ToString(); }
        }

        // Waits until the console log gains a line holding text after the mark (from Log.Length before the action).
        public void WaitForLog(int mark, string text)
        {
            WaitFor(() => Log.IndexOf(text, mark, StringComparison.Ordinal) >= 0, text);
        }

        public static Control FindControl(Control root, Func<Control, bool> match)
        {
            foreach (Control child in root.Controls)
            {
                if (match(child)) return child;
                Control found = FindControl(child, match);
                if (found != null) return found;
            }
            return null;
        }

        // Opens the tab through its nav button, selects the grid row whose first or second cell is key, then clicks the button.
        public void Click(string tab, string button, string grid = null, string key = null)
        {
            Ui(delegate () { ClickOnUi(tab, button, grid, key); });
        }

        // The same for a button that opens a modal dialog: does not wait for it.
        public void ClickAndGoOn(string tab, string button)
        {
            _ui.BeginInvoke(new Action(delegate () { ClickOnUi(tab, button, null, null); }));
        }

        private void ClickOnUi(string tab, string button, string grid, string key)
        {
            ((Button)FindControl(Form, c => c is Button && c.Text == tab)).PerformClick();
            if (grid != null)
            {
                DataGridView view = Field<DataGridView>(grid);
                view.ClearSelection();
                foreach (DataGridViewRow row in view.Rows)
                {
                    if (Convert.ToString(row.Cells[0].Value) == key || Convert.ToString(row.Cells[1].Value) == key) row.Selected = true;
                }
            }
            ((Button)FindControl(Form, c => c is Button && c.Text == button)).PerformClick();
        }

        public Form OpenForm(string titleStart)
        {
            Form found = null;
            WaitFor(delegate ()
            {
                foreach (Form f in Application.OpenForms) if (f.Text.StartsWith(titleStart)) found = f;
                return found != null;
            }, titleStart);
            return found;
        }

        public List<string> Rows(string grid, int column)
        {
            return Ui(delegate ()
            {
                List<string> values = new List<string>();
                foreach (DataGridViewRow row in Field<DataGridView>(grid).Rows) values.Add(Convert.ToString(row.Cells[column].Value));
                return values;
            });
        }

        public string Cell(string grid, string key, int column)
        {
            return Ui(delegate ()
            {
                foreach (DataGridViewRow row in Field<DataGridView>(grid).Rows)
                {
                    if (Convert.ToString(row.Cells[0].Value) == key || Convert.ToString(row.Cells[1].Value) == key) return Convert.ToString(row.Cells[column].Value);
                }
                return null;
            });
        }

        public Dictionary<string, object> State
        {
            get { return TestHub.State(Dir); }
        }

        public void Dispose()
        {
            try { Ui(delegate () { Form.Close(); Form.Dispose(); }); } catch { }
            try { Gateway.Kill(); } catch { }
        }
    }
}
