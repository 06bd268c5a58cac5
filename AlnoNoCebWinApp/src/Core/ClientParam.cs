/*
 * Process-wide static slots for run config, company config and token, each null until something
 * assigns it.
 */
namespace AlnoNo.Ceb.WinApp.Core
{
    internal class ClientParam
    {
        internal static ClientConfig RunConfig { get; set; }
        internal static CompanyConfig InfoConfig { get; set; }
        internal static string Token { get; set; }
    }
}
