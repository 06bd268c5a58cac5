/*
 * Company identity with its Dxpid and separate RabbitMQ settings for sending and receiving, as
 * carried in LoginDto.
 */
namespace AlnoNo.Ceb.WinApp.Core
{
    internal class CompanyConfig
    {
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Dxpid { get; set; }
        public RabbitMQConfig? SendMQ { get; set; }
        public RabbitMQConfig? ReceiveMQ { get; set; }
    }
}
