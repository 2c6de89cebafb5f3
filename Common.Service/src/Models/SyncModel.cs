using System.Text.Json.Serialization;
using Common.Service.Utility;

namespace Common.Service.Models;

public class SyncModel : AuditModel
{
    /// <summary>
    /// 是否延迟同步
    /// </summary>
    public bool IsDelay { get; set; }

    /// <summary>
    /// 延迟同步时间
    /// </summary>
    public DateTime DelayAt { get; set; } = DateTime.Now;

    /// <summary>
    /// 是否同步
    /// </summary>
    public bool IsSync { get; set; }

    /// <summary>
    /// 同步时间
    /// </summary>
    public DateTime SyncAt { get; set; } = DateTime.Now;

}
