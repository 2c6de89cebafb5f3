/*
 * Implements the repository by putting entities into the shared DbContext's change tracker in a
 * chosen state and then calling SaveChanges, whose count is returned. Every update and delete path
 * goes through Attach, which first detaches any other tracked instance with the same primary key,
 * so a caller's detached copy can be attached without a tracking conflict. The key getters that
 * Attach compares with are built once per repository and cached. SaveChanges writes all pending
 * changes in the context, so the returned count can include rows beyond the entities passed in.
 * The Execute methods skip tracking and run set-based SQL directly.
 */
using Common.EntityFramework.Services.Interfaces;
using Common.EntityFramework.Utility;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Common.EntityFramework.Services;

/// <summary>
/// 通用数据仓库：实体按主键附加到上下文（替换已跟踪的同键实例），设置状态后保存
/// </summary>
public class Repository<TContext, TEntity>(TContext dbContext) : IRepository<TContext, TEntity>
    where TContext : DbContext
    where TEntity : class
{
    /// <summary>
    /// Filled on the first Attach and reused by every later one, so the model key is only looked up
    /// once per repository instance.
    /// </summary>
    private Func<TEntity, object>[]? _keyValueGetters;

    public TContext DbContext { get; } = dbContext;

    public IQueryable<TEntity> Set() => DbContext.Set<TEntity>();

    #region Add
    public int Add(TEntity entity)
    {
        // Add marks the entity, and any untracked entities reachable from it, as Added; the
        // same-key detach step is not done on this path.
        DbContext.Set<TEntity>().Add(entity);
        return DbContext.SaveChanges();
    }

    public Task<int> AddAsync(TEntity entity)
    {
        DbContext.Set<TEntity>().Add(entity);
        return DbContext.SaveChangesAsync();
    }

    public int Add(List<TEntity> entities)
    {
        DbContext.Set<TEntity>().AddRange(entities);
        return DbContext.SaveChanges();
    }

    public Task<int> AddAsync(List<TEntity> entities)
    {
        DbContext.Set<TEntity>().AddRange(entities);
        return DbContext.SaveChangesAsync();
    }
    #endregion

    #region Update
    /// <summary>
    /// The single-entity overloads wrap the entity in a one-item list and share the list path.
    /// </summary>
    public int Update(TEntity entity) => Update([entity]);

    public Task<int> UpdateAsync(TEntity entity) => UpdateAsync([entity]);

    public int Update(List<TEntity> entities)
    {
        TrackModified(entities);
        return DbContext.SaveChanges();
    }

    public Task<int> UpdateAsync(List<TEntity> entities)
    {
        TrackModified(entities);
        return DbContext.SaveChangesAsync();
    }

    public int Update(TEntity entity, params Expression<Func<TEntity, object>>[] properties) => Update([entity], properties);

    public Task<int> UpdateAsync(TEntity entity, params Expression<Func<TEntity, object>>[] properties) => UpdateAsync([entity], properties);

    public int Update(List<TEntity> entities, params Expression<Func<TEntity, object>>[] properties)
    {
        TrackProperties(entities, properties);
        return DbContext.SaveChanges();
    }

    public Task<int> UpdateAsync(List<TEntity> entities, params Expression<Func<TEntity, object>>[] properties)
    {
        TrackProperties(entities, properties);
        return DbContext.SaveChangesAsync();
    }

    public int Update(List<TEntity> entities, params (Expression<Func<TEntity, object>>, object?)[] propertyValues)
    {
        TrackPropertyValues(entities, propertyValues);
        return DbContext.SaveChanges();
    }

    public Task<int> UpdateAsync(List<TEntity> entities, params (Expression<Func<TEntity, object>>, object?)[] propertyValues)
    {
        TrackPropertyValues(entities, propertyValues);
        return DbContext.SaveChangesAsync();
    }

    public int UpdateWithout(TEntity entity, params Expression<Func<TEntity, object>>[] properties)
    {
        TrackWithout(entity, properties);
        return DbContext.SaveChanges();
    }

    public Task<int> UpdateWithoutAsync(TEntity entity, params Expression<Func<TEntity, object>>[] properties)
    {
        TrackWithout(entity, properties);
        return DbContext.SaveChangesAsync();
    }
    #endregion

    #region Delete
    public int Delete(TEntity entity) => Delete([entity]);

    public Task<int> DeleteAsync(TEntity entity) => DeleteAsync([entity]);

    public int Delete(List<TEntity> entities)
    {
        TrackDeleted(entities);
        return DbContext.SaveChanges();
    }

    public Task<int> DeleteAsync(List<TEntity> entities)
    {
        TrackDeleted(entities);
        return DbContext.SaveChangesAsync();
    }
    #endregion

    #region Execute
    /// <summary>
    /// Runs one DELETE with the predicate as its WHERE clause and returns the rows hit; nothing is
    /// loaded or tracked, so entities this context already tracks keep their old state.
    /// </summary>
    public int ExecuteDelete(Expression<Func<TEntity, bool>> predicate) => Set().Where(predicate).ExecuteDelete();

    public Task<int> ExecuteDeleteAsync(Expression<Func<TEntity, bool>> predicate) => Set().Where(predicate).ExecuteDeleteAsync();

    public int ExecuteUpdate(Expression<Func<TEntity, bool>> predicate, Action<UpdateSettersBuilder<TEntity>> setters) =>
        Set().Where(predicate).ExecuteUpdate(setters);

    public Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> predicate, Action<UpdateSettersBuilder<TEntity>> setters) =>
        Set().Where(predicate).ExecuteUpdateAsync(setters);
    #endregion

    #region Helper
    /// <summary>
    /// 附加实体为未修改状态；上下文中已跟踪的同键实例先被分离
    /// </summary>
    private EntityEntry<TEntity> Attach(TEntity entity)
    {
        _keyValueGetters ??= Build.GetKeyValueGetters<TEntity>(Build.GetPrimaryKey<TEntity>(DbContext));
        object[] keyValues = Build.GetEntityKeyValues(_keyValueGetters, entity);
        // ToList snapshots the tracked entries because setting an entry to Detached changes the
        // tracker while it is being walked.
        foreach (EntityEntry<TEntity> tracked in DbContext.ChangeTracker.Entries<TEntity>().ToList())
        {
            // The same instance is left alone, so re-saving an entity that is already tracked
            // works. Only a different object with equal key values is dropped, because attaching a
            // second instance with the same key would make EF Core throw.
            if (!ReferenceEquals(tracked.Entity, entity) && Build.KeysMatch(_keyValueGetters, tracked.Entity, keyValues))
            {
                tracked.State = EntityState.Detached;
            }
        }
        // Callers change the state of the returned entry; as attached, an entity with its key set
        // is Unchanged and would not be written.
        return DbContext.Attach(entity);
    }

    private static string[] GetPropertyNames(Expression<Func<TEntity, object>>[] properties) =>
        properties.Select(property => Build.ExtractMemberExpression(property.Body, nameof(properties)).Member.Name).ToArray();

    private void TrackModified(List<TEntity> entities)
    {
        foreach (TEntity entity in entities)
        {
            // Modified on the whole entry writes every non-key property, including ones the caller
            // left at default values.
            Attach(entity).State = EntityState.Modified;
        }
    }

    private void TrackProperties(List<TEntity> entities, Expression<Func<TEntity, object>>[] properties)
    {
        string[] propertyNames = GetPropertyNames(properties);
        foreach (TEntity entity in entities)
        {
            Build.ApplyPropertyStates(Attach(entity), propertyNames);
        }
    }

    private void TrackPropertyValues(List<TEntity> entities, (Expression<Func<TEntity, object>>, object?)[] propertyValues)
    {
        // Only the expression half of each tuple is needed for the names; the values go to
        // ApplyPropertyValues for each entity.
        string[] propertyNames = GetPropertyNames(propertyValues.Select(propertyValue => propertyValue.Item1).ToArray());
        foreach (TEntity entity in entities)
        {
            EntityEntry<TEntity> entry = Attach(entity);
            Build.ApplyPropertyValues(entry, propertyValues);
            Build.ApplyPropertyStates(entry, propertyNames);
        }
    }

    private void TrackWithout(TEntity entity, Expression<Func<TEntity, object>>[] properties)
    {
        EntityEntry<TEntity> entry = Attach(entity);
        // The whole entry is marked Modified first and the listed properties are then switched
        // back. For an entity with A, B and C, excluding B writes A and C; reversing the order
        // would mark B again.
        entry.State = EntityState.Modified;
        foreach (string propertyName in GetPropertyNames(properties))
        {
            entry.Property(propertyName).IsModified = false;
        }
    }

    private void TrackDeleted(List<TEntity> entities)
    {
        foreach (TEntity entity in entities)
        {
            // Deleted on an attached entry issues a DELETE keyed on the entity's key values.
            Attach(entity).State = EntityState.Deleted;
        }
    }
    #endregion
}
