/*
 * Asks the platform to check a user name and password through HttpRequestHelper.Login. A button
 * click, or Enter in either box, runs LoginAsync. On an Ok result it stores the token and company
 * info in the static ClientParam, where MainForm reads them, and sets DialogResult to OK, which
 * closes a dialog shown with ShowDialog. Otherwise the form stays open and shows the platform's
 * message or the exception text.
 */
using AlnoNo.Ceb.WinApp.Core;
using Serilog;

namespace AlnoNo.Ceb.WinApp
{
    /// <summary>
    /// 登录窗口：向平台校验用户名和密码，成功后保存令牌与企业配置并返回 DialogResult.OK。
    /// </summary>
    internal class LoginForm : Form
    {
        /// <summary>
        /// Internal so ProgramTests can fill both boxes and call LoginAsync without a click.
        /// </summary>
        internal readonly TextBox txtUserName = new() { Location = new Point(100, 27), Width = 200 };
        internal readonly TextBox txtPassword = new() { Location = new Point(100, 67), Width = 200, PasswordChar = '*' };
        readonly Button btnLogin = new() { Text = "登录", Location = new Point(100, 110), Width = 200, Height = 30 };

        public LoginForm()
        {
            Text = "跨境电商报文客户端 - 登录";
            ClientSize = new Size(360, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = "用户名：", Location = new Point(30, 30), AutoSize = true });
            Controls.Add(new Label { Text = "密码：", Location = new Point(30, 70), AutoSize = true });
            Controls.AddRange(new Control[] { txtUserName, txtPassword, btnLogin });
            AcceptButton = btnLogin;
            btnLogin.Click += async (s, e) => await LoginAsync();
        }

        /// <summary>
        /// 登录按钮：平台返回 Ok 时保存 Token 与企业配置并关闭窗口，否则提示平台返回的信息。
        /// </summary>
        internal async Task LoginAsync()
        {
            // Disabled while the request is awaited, so another click or Enter cannot start a
            // second login; finally re-enables it on every path.
            btnLogin.Enabled = false;
            try
            {
                // Only the user name is trimmed; spaces around the password are sent as typed.
                var result = await HttpRequestHelper.Login(txtUserName.Text.Trim(), txtPassword.Text);
                if (result != null && result.Ok)
                {
                    ClientParam.Token = result.Data.Token;
                    ClientParam.InfoConfig = result.Data.Info;
                    Log.Information("用户 {User} 登录成功", txtUserName.Text);
                    DialogResult = DialogResult.OK;
                    return;
                }
                MessageBox.Show(result?.Msg ?? "登录失败", "登录");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "登录出错");
                MessageBox.Show("无法连接平台：" + ex.Message, "登录");
            }
            finally
            {
                btnLogin.Enabled = true;
            }
        }
    }
}
