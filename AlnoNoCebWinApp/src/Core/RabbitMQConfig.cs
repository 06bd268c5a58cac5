/*
 * Connection settings for one RabbitMQ queue: host, virtual host, port, credentials and queue
 * name; Port defaults to 0.
 */
namespace AlnoNo.Ceb.WinApp.Core
{
    internal class RabbitMQConfig
    {
        public string? HostName { get; set; }
        public string? VirtualHost { get; set; }
        public int Port { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public string? QueueName { get; set; }
    }
}
