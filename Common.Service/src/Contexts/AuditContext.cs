/*
 * Database context that clears every tracked entry whenever a save fails, instead of keeping the
 * failed changes pending.
 */
using Microsoft.EntityFrameworkCore;

namespace Common.Service.Contexts;

/// <summary>
/// 审计数据库上下文
/// </summary>
public class AuditContext : BaseContext
{
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="options"></param>
    public AuditContext(DbContextOptions options) : base(options)
    {
        SaveChangesFailed += ClearChangeTracker;
    }

    private void ClearChangeTracker(object? sender, SaveChangesFailedEventArgs e)
    {
        // Detaches all entities, so a later SaveChanges on this same context does not send the
        // failed changes again.
        ChangeTracker.Clear();
    }
}
