/*
 * A two-page login form: the server page takes host, client and an optional proxy, and Next
 * applies the proxy before swapping in the account page for user and password. Both login buttons
 * push all four fields into a GCLoginController, set whether SSO is used, and check completeness
 * through a view it creates before sending the request. Errors from the proxy step or the request
 * appear in a label below the pages, and the form stays open.
 */
using System;
using System.Windows.Forms;
using ZaldeVioUIHelper = SharedCS.ZaldeVioUIHelper;

namespace Win32UI
{
    /// <summary>
    /// Asks for the server first (host, client, proxy), then Next for the account.
    /// </summary>
    public class LoginDialog : Form
    {
        /// <summary>
        /// Built with the data storage path and the caller's status view, and disposed in
        /// OnFormClosed.
        /// </summary>
        private readonly ZaldeVioUIHelper.GCLoginController loginController;
        /// <summary>
        /// One ToolTip holds every field's placeholder text, registered by addField.
        /// </summary>
        private readonly ToolTip placeholders = new ToolTip();
        private readonly TextBox host = new TextBox();
        private readonly TextBox client = new TextBox();
        private readonly TextBox proxy = new TextBox();
        private readonly NumericTextBox proxyPort = new NumericTextBox { Width = 60 };
        private readonly TextBox user = new TextBox();
        private readonly TextBox password = new TextBox { UseSystemPasswordChar = true };
        /// <summary>
        /// Stays hidden until a login attempt finds the fields incomplete.
        /// </summary>
        private readonly Label requiredLabel = new Label { AutoSize = true, Text = LoginView.RequiredLabel, Visible = false };
        private readonly Label errorLabel = new Label { AutoSize = true };
        private readonly TableLayoutPanel serverPage = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
        /// <summary>
        /// Starts hidden; next() shows it and hides the server page.
        /// </summary>
        private readonly TableLayoutPanel accountPage = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Visible = false };

        public LoginDialog(ZaldeVioUIHelper.GCStatusView statusView)
        {
            loginController = new ZaldeVioUIHelper.GCLoginController(SharedCS.Environment.dataStoragePath, statusView);
            Text = LoginView.LoginViewTitle;
            ClientSize = new System.Drawing.Size(380, 200);

            var instruction = new Label { AutoSize = true, Text = LoginView.InstructionLabel };
            serverPage.Controls.Add(instruction);
            serverPage.SetColumnSpan(instruction, 2);
            addField(serverPage, LoginView.HostLabel, host, LoginView.HostPlaceholder);
            addField(serverPage, LoginView.ClientLabel, client, LoginView.ClientPlaceholder);
            // The proxy box and port box share one cell of the table.
            var proxyFields = new FlowLayoutPanel { AutoSize = true };
            proxyFields.Controls.AddRange(new Control[] { proxy, proxyPort });
            addField(serverPage, LoginView.ProxyLabel, proxyFields, LoginView.ProxyPlaceholder);
            // addField puts the tooltip on the panel holding both boxes, so it is set on the proxy
            // box as well.
            placeholders.SetToolTip(proxy, LoginView.ProxyPlaceholder);
            addButtons(serverPage, button(LoginView.NextButton, (s, e) => next()), button(LoginView.CancelButton, (s, e) => Close()));

            addField(accountPage, LoginView.UserLabel, user, LoginView.UserPlaceholder);
            addField(accountPage, LoginView.PasswordLabel, password, LoginView.PasswordPlaceholder);
            accountPage.Controls.Add(requiredLabel);
            accountPage.SetColumnSpan(requiredLabel, 2);
            addButtons(accountPage, button(LoginView.LoginButton, (s, e) => logIn(false)), button(LoginView.LoginWithSAMLButton, (s, e) => logIn(true)), button(LoginView.CancelButton, (s, e) => Close()));

            var pages = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
            pages.Controls.AddRange(new Control[] { serverPage, accountPage, errorLabel });
            Controls.Add(pages);
        }

        private void addField(TableLayoutPanel page, string label, Control field, string placeholder)
        {
            // Raises narrow fields to 200 pixels but never shrinks a wider one.
            field.Width = Math.Max(field.Width, 200);
            placeholders.SetToolTip(field, placeholder);
            // Each page has two columns, so the label and the field fill one row.
            page.Controls.Add(new Label { AutoSize = true, Text = label });
            page.Controls.Add(field);
        }

        private static Button button(string text, EventHandler click)
        {
            var button = new Button { AutoSize = true, Text = text };
            button.Click += click;
            return button;
        }

        private static void addButtons(TableLayoutPanel page, params Button[] buttons)
        {
            // WrapContents false keeps all the buttons on one line, and the row spans both
            // columns.
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.AddRange(buttons);
            page.Controls.Add(row);
            page.SetColumnSpan(row, 2);
        }

        private void next()
        {
            try
            {
                // An empty proxy skips setProxy, and the port is then ignored. If setProxy throws,
                // the server page stays shown with the message.
                if (proxy.Text.Length > 0)
                    ZaldeVioUIHelper.GCLoginController.setProxy(proxy.Text, proxyPort.IntValue);
                errorLabel.Text = "";
                serverPage.Visible = false;
                accountPage.Visible = true;
            }
            catch (Exception ex)
            {
                errorLabel.Text = ex.Message;
            }
        }

        private void logIn(bool useSSO)
        {
            // Fields go to the controller before createView, so fieldsComplete reflects the
            // current text.
            loginController.updateFields(host.Text, user.Text, password.Text, client.Text);
            loginController.setUseSSO(useSSO);
            using (ZaldeVioUIHelper.GCLoginView view = loginController.createView())
            {
                // The view is used only for this flag and is disposed at once.
                requiredLabel.Visible = !view.fieldsComplete;
            }
            if (requiredLabel.Visible)
                return;
            try
            {
                // A failed request leaves DialogResult unset and the account page open.
                loginController.sendLoginRequest(useSSO);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                errorLabel.Text = ex.Message;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            loginController.Dispose();
            base.OnFormClosed(e);
        }
    }
}
