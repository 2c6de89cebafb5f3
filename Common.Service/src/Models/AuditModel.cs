using Common.Service.Utility;

namespace Common.Service.Models;

/// <summary>
/// 审计模型。
/// </summary>
public class AuditModel : BaseModel
{
    /// <summary>
    /// 是否启用
    /// </summary>
    public bool IsEnable { get; set; } = true;

    /// <summary>
    /// 排序号
    /// </summary>
    public double SortNumber { get; set; }


    /// <summary>
    /// 是否删除
    /// </summary>
    public bool IsDelete { get; set; }

    /// <summary>
    /// 备注 
    /// </summary>
    public string? Remark { get; set; }

    /// <summary>
    /// 业务数据 JSON
    /// </summary>
    public string? Extend { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreateAt { get; set; } = Audit.Now;

    /// <summary>
    /// 创建者 当前执行账户
    /// </summary>
    public string CreateBy { get; set; } = Audit.UserId;

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime UpdateAt { get; set; } = Audit.Now;

    /// <summary>
    /// 更新者 当前执行账户
    /// </summary>
    public string UpdateBy { get; set; } = Audit.UserId;

}
