namespace AlnoNo.Ceb.WinApp
{
    /// <summary>
    /// 新版 SDK 会为 .NET 生成此类；net48 下由此处提供同样的初始化。
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
