/*
 * Login reply data: the token and company configuration the platform returns.
 */
using AlnoNo.Ceb.WinApp.Core;

namespace AlnoNo.Ceb.WinApp.Dto
{
    internal class LoginDto
    {
        public string? Token { get; set; }
        public CompanyConfig? Info { get; set; }
    }
}
