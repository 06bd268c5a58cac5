using System;

namespace Renlera.Core.SecureAPI.Entity;

public class CompanyInfo
{
    public decimal Id { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string CustomsCode { get; set; } = null!;

    /// <summary>
    /// 企业备案编号
    /// </summary>
    public string Dxpid { get; set; } = null!;

    public string Username { get; set; } = null!;

    public string Password { get; set; } = null!;

    /// <summary>
    /// 关联部门ID
    /// </summary>
    public decimal DeptId { get; set; }

    /// <summary>
    /// 客户端DXP MQ 类型(RABBITMQ,IBMMQ)
    /// </summary>
    public string MqType { get; set; } = null!;

    public string MqVirtualHost { get; set; } = null!;

    public string MqHost { get; set; } = null!;

    /// <summary>
    /// Zero is the default when not set and is not a usable port.
    /// </summary>
    public int MqPort { get; set; }

    /// <summary>
    /// 字符集
    /// </summary>
    public int MqCcsid { get; set; }

    /// <summary>
    /// 通道
    /// </summary>
    public string MqLinkChannel { get; set; } = null!;

    /// <summary>
    /// 管理器
    /// </summary>
    public string MqQueueManage { get; set; } = null!;

    /// <summary>
    /// 发送队列
    /// </summary>
    public string MqSendQueue { get; set; } = null!;

    public int MqSendQueueCcsid { get; set; }

    /// <summary>
    /// 接收队列
    /// </summary>
    public string MqReceiveQueue { get; set; } = null!;

    public int MqReceiveQueueCcsid { get; set; }

    /// <summary>
    /// DXP 通道 MQ 类型(RABBITMQ,IBMMQ)
    /// </summary>
    public string ChannelType { get; set; } = null!;

    /// <summary>
    /// DXP 通道编号
    /// </summary>
    public string ChannelSign { get; set; } = null!;

    /// <summary>
    /// DXP 通道 MQ 类型(RABBITMQ,IBMMQ)
    /// </summary>
    public string ChannelMqType { get; set; } = null!;

    public string ChannelMqVirtualHost { get; set; } = null!;

    public string ChannelMqHost { get; set; } = null!;

    public int ChannelMqPort { get; set; }

    /// <summary>
    /// 字符集
    /// </summary>
    public int ChannelMqCcsid { get; set; }

    /// <summary>
    /// 通道
    /// </summary>
    public string ChannelMqLinkChannel { get; set; } = null!;

    /// <summary>
    /// 管理器
    /// </summary>
    public string ChannelMqQueueManage { get; set; } = null!;

    /// <summary>
    /// 发送队列
    /// </summary>
    public string ChannelMqSendQueue { get; set; } = null!;

    public int ChannelMqSendQueueCcsid { get; set; }

    /// <summary>
    /// 接收队列
    /// </summary>
    public string ChannelMqReceiveQueue { get; set; } = null!;

    public int ChannelMqReceiveQueueCcsid { get; set; }

    /// <summary>
    /// Kept as free text; the code here defines no allowed values.
    /// </summary>
    public string EncryptorState { get; set; } = null!;

    public string EncryptorHost { get; set; } = null!;

    /// <summary>
    /// Zero is the default when unset.
    /// </summary>
    public int EncryptorIndex { get; set; }

    public string EncryptorPassword { get; set; } = null!;

    /// <summary>
    /// The only optional setting among the encryptor fields.
    /// </summary>
    public string? EncryptorCert { get; set; }

    public string State { get; set; } = null!;

    public string CreateBy { get; set; } = null!;

    public DateTime CreateTime { get; set; }

    public string UpdateBy { get; set; } = null!;

    /// <summary>
    /// Null until the record is first updated, unlike CreateTime which is always set.
    /// </summary>
    public DateTime?  UpdateTime { get; set; }
}
