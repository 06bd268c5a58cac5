namespace AlnoNo.Ceb.WinApp.Core
{
    /// <summary>
    /// Loaded from config.json; any missing field keeps the default below.
    /// </summary>
    internal class ClientConfig
    {
        /// <summary>
        /// 从该目录下读取生成的报文数据文件。
        /// </summary>
        public string? PathImport { get; set; }
        /// <summary>
        /// 从该目录下读取返回的报文数据文件。
        /// </summary>
        public string? PathExport { get; set; }

        /// <summary>
        /// 检查该目录(含下一级目录)。当有符合要求的文件时，会复制到MQ中。
        /// </summary>
        public string? PathReceive { get; set; }
        /// <summary>
        /// 当签名的时候，可能需要验证UKEY密码。
        /// 当前版本中统一为是UKEY。
        /// </summary>
        public string? UkeyPwd { get; set; }
        /// <summary>
        /// 时间间隔。单位是毫秒。
        /// </summary>
        public int Interval { get; set; } = 1000;
        /// <summary>
        /// 数据处理批次。
        /// </summary>
        public int BatchFile { get; set; } = 20;
        /// <summary>
        /// 平台接口地址（validate、healthCheck、getMessages、updateMessages 的公共前缀）。
        /// </summary>
        public string PlatformUrl { get; set; } = "https://trade.gateway.example/zfpt/api/admin/client/";
    }
}
