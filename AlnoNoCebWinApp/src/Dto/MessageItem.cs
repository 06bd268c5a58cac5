/*
 * One platform message record, fetched through GetMessage and posted back through UpdateMessages,
 * where its properties are written in camelCase. Every field, counts and times included, is a
 * nullable string, so numeric and date values pass through unparsed.
 */
namespace AlnoNo.Ceb.WinApp.Dto
{
    public class MessageItem
    {
        public string? Id { get; set; }
        public string? DeptId { get; set; }
        public string? FileId { get; set; }
        public string? CreateTime { get; set; }
        public string? MsgCount { get; set; }
        public string? MsgSeqNo { get; set; }
        public string? ClientId { get; set; }
        public string? DeptCode { get; set; }
        public string? MessageType { get; set; }
        public string? SendDxpid { get; set; }
        public string? ReceiveDxpid { get; set; }
        public string? State { get; set; }
        public string? MqState { get; set; }
        public string? ResendCount { get; set; }
        public string? ResultInfo { get; set; }
        /// <summary>
        /// Message body text, which this class neither encodes nor decodes.
        /// </summary>
        public string? MessageContent { get; set; }
        public string? MessageSend { get; set; }
        public string? MessageSendTime { get; set; }
        public string? Type { get; set; }
        public string? CebMsgGuid { get; set; }
    }
}
