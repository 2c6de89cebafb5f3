/*
 * EF Core save interceptor that turns deletions of soft-deletable entities into updates. The sync
 * and async hooks both run the same step before the save goes on. Any tracked ISoftDelete entry
 * marked Deleted gets IsDelete set to true and is saved as Modified, so the row stays and only its
 * flag changes.
 */
using Common.NETCore;
using Common.Service.Models.SoftDelete;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Common.Service.Interceptors;

public class SoftDeleteInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        ApplySoftDelete(eventData);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        ApplySoftDelete(eventData);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void ApplySoftDelete(DbContextEventData eventData)
    {
        var context = Guard.NotNull(eventData.Context, "eventData.Context");

        // Entries() runs change detection itself only when auto-detection is on, so otherwise it
        // is done here by hand.
        if (!context.ChangeTracker.AutoDetectChangesEnabled)
        {
            context.ChangeTracker.DetectChanges();
        }

        foreach (var entry in context.ChangeTracker.Entries<ISoftDelete>())
        {
            if (entry.State != EntityState.Deleted)
            {
                continue;
            }

            // 写入软删除态
            entry.Entity.IsDelete = true;

            entry.State = EntityState.Modified;

            entry.Property(nameof(ISoftDelete.IsDelete)).IsModified = true;
        }
    }
}
