/*
 * Runs the client as a single instance keyed by product name; a second process shows a notice and
 * exits with code 1. The first instance sets up a rolling file log, registers code-page encodings
 * and loads config.json. It then shows LoginForm, and only on OK does it reload the config and run
 * MainForm.
 */
using AlnoNo.Ceb.WinApp.Core;
using Serilog;
using System.Text.Json;

namespace AlnoNo.Ceb.WinApp
{
    internal static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The mutex is requested already owned; isFirstInstance comes back false when another
            // process holds the same name.
            var singleInstanceMutex = new Mutex(true, Application.ProductName, out var isFirstInstance);
            try
            {
                if (isFirstInstance)
                {
                    // Logs roll daily and also at 1 MB (1024 * 1024 bytes), keeping at most 50
                    // files.
                    Log.Logger = new LoggerConfiguration()
                   .MinimumLevel.Debug()
                   .WriteTo.File(@"logs\ceb-update-.log",
                       rollingInterval: RollingInterval.Day,
                       fileSizeLimitBytes: 1024 * 1024,
                       rollOnFileSizeLimit: true,
                       retainedFileCountLimit: 50,
                       outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                   .CreateLogger();
                    // Makes non-Unicode code pages available to Encoding.GetEncoding, which .NET
                    // Core lacks by default.
                    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                    GetConfig();
                    ApplicationConfiguration.Initialize();
                    LoginForm login = new LoginForm();
                    if (login.ShowDialog() == DialogResult.OK)
                    {
                        GetConfig();
                        Application.Run(new MainForm());
                    }
                    // To customize application configuration such as set high DPI settings or default font,
                    // see https://aka.ms/applicationconfiguration.

                }
                else
                {
                    MessageBox.Show("另一个客户端已在运行，不能重复运行。");
                    // MessageBox.Show is modal, so this two-second pause starts only after the
                    // notice is closed.
                    Thread.Sleep(2000);
                    System.Environment.Exit(1);
                }
            }
            finally
            {
                singleInstanceMutex?.Dispose();
            }
        }

        static void GetConfig()
        {
            // config.json sits beside the exe; StartupPath has no separator at its end.
            string configfile = Path.Combine(Application.StartupPath, "config.json");
            if (File.Exists(configfile))
            {
                string jsonString = File.ReadAllText(configfile);
                // No case-insensitive option is passed, so keys must match property names exactly,
                // e.g. PlatformUrl; absent keys keep ClientConfig defaults such as Interval 1000.
                ClientParam.RunConfig = JsonSerializer.Deserialize<ClientConfig>(jsonString);
            }
            else
            {
                // Only a notice is shown and startup continues; RunConfig keeps its prior value,
                // null on first load, so URLs fall back to the default prefix.
                MessageBox.Show("缺少必要文件，请重新下载客户端程序。");
            }
        }
    }
}
