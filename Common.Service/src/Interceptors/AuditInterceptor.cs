/*
 * Stamps audit columns on every tracked AuditEntity while EF Core saves, and stamps them again
 * when a save fails. The sync and async hooks of each phase both call one static helper, so the
 * two paths behave the same. Before a save, added entities get creation and update stamps and
 * modified ones get update stamps only. After a failure, every entity whose state is not Unchanged
 * gets fresh update stamps and the exception message in Remark. Each helper first forces change
 * detection when automatic detection is off, so entity states reflect pending edits.
 */
using Common.NETCore;
using Common.Service.Entities;
using Common.Service.Utility;
using Microsoft.EntityFrameworkCore;
using DbContext = Microsoft.EntityFrameworkCore.DbContext;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using SaveChangesInterceptor = Microsoft.EntityFrameworkCore.Diagnostics.SaveChangesInterceptor;

namespace Common.Service.Interceptors
{
    /// <summary>
    /// 数据库审计拦截器
    /// </summary>
    public class AuditInterceptor : SaveChangesInterceptor
    {
        /// <summary>
        /// The stamps are applied before delegating to the base, so the values are in place when EF
        /// Core builds its commands for this save.
        /// </summary>
        public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
        {
            ApplyAuditChanges(eventData);

            return base.SavingChanges(eventData, result);
        }

        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            ApplyAuditChanges(eventData);

            return base.SavingChangesAsync(eventData, result, cancellationToken);
        }

        /// <summary>
        /// EF Core calls this after the save threw; the stamps are written to the tracked entity
        /// objects, and this method issues no save of its own.
        /// </summary>
        public override void SaveChangesFailed(DbContextErrorEventData eventData)
        {
            ApplyAuditFailure(eventData);

            base.SaveChangesFailed(eventData);
        }

        public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
        {
            ApplyAuditFailure(eventData);

            return base.SaveChangesFailedAsync(eventData, cancellationToken);
        }

        private static void ApplyAuditChanges(DbContextEventData eventData)
        {
            var context = Guard.NotNull(eventData.Context);
            // With automatic detection off, edited entities could still report Unchanged here and
            // be skipped by the switch below.
            if (!context.ChangeTracker.AutoDetectChangesEnabled)
            {
                context.ChangeTracker.DetectChanges();
            }

            // Both values are read once, so every entry in one save shares the same time and user.
            var now = Audit.Now;
            var user = Audit.UserId;
            foreach (var item in context.ChangeTracker.Entries<AuditEntity>())
            {
                var vo = item.Entity;
                switch (item.State)
                {
                    case EntityState.Added:
                        vo.CreateAt = now;
                        vo.CreateBy = user;
                        vo.UpdateAt = now;
                        vo.UpdateBy = user;

                        break;
                    case EntityState.Modified:
                        // Marking these as not modified keeps the stored creation values out of
                        // the UPDATE, even if the entity object carries different ones.
                        item.Property(nameof(vo.CreateAt)).IsModified = false;
                        item.Property(nameof(vo.CreateBy)).IsModified = false;
                        vo.UpdateAt = now;
                        vo.UpdateBy = user;

                        break;
                }
            }
        }

        private static void ApplyAuditFailure(DbContextErrorEventData eventData)
        {
            var context = Guard.NotNull(eventData.Context);
            if (!context.ChangeTracker.AutoDetectChangesEnabled)
            {
                context.ChangeTracker.DetectChanges();
            }

            var now = Audit.Now;
            var user = Audit.UserId;
            var failure = eventData.Exception.Message;
            foreach (var item in context.ChangeTracker.Entries<AuditEntity>())
            {
                // 只标记本次保存失败的实体，未改动的只读实体保持原样
                if (item.State == EntityState.Unchanged)
                {
                    continue;
                }

                var vo = item.Entity;
                vo.UpdateAt = now;
                vo.UpdateBy = user;
                vo.Remark = failure;
            }
        }
    }
}
