using System;
using System.Drawing;
using System.Windows.Forms;

namespace HaloBatch
{
    /// <summary>
    /// Modal dialog of labelled text fields with Cancel and OK. The static methods keep the
    /// program's list of logons (G.Users) and ask for users, passwords and roles.
    /// </summary>
    public class LogOn : Form
    {
        private TextBox[] Fields;

        public LogOn(string title, string[] labels, string[] values)
        {
            Text = Form1.DlgPrefix + title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 30 * labels.Length + 45);
            Fields = new TextBox[labels.Length];
            for (int ix = 0; ix < labels.Length; ix++)
            {
                Controls.Add(new Label { Text = labels[ix], Location = new Point(12, 15 + 30 * ix), Size = new Size(90, 20) });
                Fields[ix] = new TextBox { Name = labels[ix], Text = values[ix], Location = new Point(105, 12 + 30 * ix), Size = new Size(180, 20) };
                Fields[ix].UseSystemPasswordChar = labels[ix] == "Password";
                Controls.Add(Fields[ix]);
            }
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(36, 30 * labels.Length + 12), Size = new Size(75, 23) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(189, 30 * labels.Length + 12), Size = new Size(75, 23) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Shows the dialog and returns the fields' texts in order, or null on Cancel.
        /// </summary>
        public string[] Ask()
        {
            G.Position(this);
            string[] result = null;
            if (ShowDialog() == DialogResult.OK)
                result = Array.ConvertAll(Fields, f => f.Text);
            Dispose();
            return result;
        }

        /// <summary>
        /// Appends a logon unless the same user/password pair is listed. HaloClient.Fetch tries
        /// G.Users in list order after each 401, so the order of the calls is kept.
        /// </summary>
        public static void AddHDMUser(string user, string pass)
        {
            if (!G.Users.Exists(u => u.user == user && u.pass == pass))
                G.Users.Add(new User(user, pass));
        }

        /// <summary>
        /// Asks and returns {user, password, role}, or null on Cancel. mode 0 asks the user only,
        /// 1 adds the password, 2 the role, 4 names the first field SSID; 8 keeps the user id as
        /// it is (HALO 4), taken from singlehc when given.
        /// </summary>
        public static string[] GetUserPswdRole(string title, int mode, HaloClient singlehc = null)
        {
            int count = (mode & 2) != 0 ? 3 : (mode & 1) != 0 ? 2 : 1;
            string[] labels = new string[] { (mode & 4) != 0 ? "SSID" : "User", "Password", "Role" };
            string[] values = new string[] { "", "", "admin" };
            Array.Resize(ref labels, count);
            LogOn dlg = new LogOn(title, labels, values);
            if ((mode & 8) != 0 && singlehc != null)
            {
                dlg.Fields[0].Text = singlehc.Username;
                dlg.Fields[0].ReadOnly = true;
            }
            string[] lgu = dlg.Ask();
            if (lgu != null)
                Array.Resize(ref lgu, 3);
            return lgu;
        }

        public static void AddUser()
        {
            string[] lgu = GetUserPswdRole("Add User/Pwd", 1);
            if (lgu != null)
                AddHDMUser(lgu[0], lgu[1]);
        }

        /// <summary>
        /// The licence override asked for when a file named LUIII exists: always refused (its
        /// mode is neither "global" nor "machine").
        /// </summary>
        public static string GetOverride()
        {
            return "/refused";
        }
    }
}
