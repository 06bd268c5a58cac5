/*
 * Holds a source file path and name with certificate bytes and number, sender and receiver ids,
 * and message type.
 */
namespace AlnoNo.Ceb.WinApp.Dto
{
    public class CertFileInfo
    {
        public string? SourseFilePath { get; set; }
        public string? SourseFile { get; set; }
        public byte[]? CertFile { get; set; }
        public string? CertFileNo { get; set; }
        public string? Sendid { get; set; }
        public string? ReceiverId { get; set; }
        public string? MsgType { get; set; }
    }
}
