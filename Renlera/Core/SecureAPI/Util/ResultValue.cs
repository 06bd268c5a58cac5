/*
 * Result holder: success flag, native error code, message text and optional payload object.
 */
namespace Renlera.Core.SecureAPI.Util
{
    public class ResultValue
    {
        public object Value { get; set; }
        public uint Code { get; set; }
        public string Message { get; set; }
        public bool IsSuccess { get; set; }
    }
}
