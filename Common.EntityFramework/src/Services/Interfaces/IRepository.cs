/*
 * Declares a generic data repository bound to one DbContext type and one entity class. Each write
 * comes as a sync and an async pair, most of them in single-entity and List forms, and returns the
 * row count from saving. The Execute pair instead runs a filtered bulk delete or update straight
 * against the store. Set exposes the query side, and DbContext gives callers the same context that
 * the writes save through.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Common.EntityFramework.Services.Interfaces;

/// <summary>
/// 通用数据仓库：每个写操作保存并返回受影响的行数
/// </summary>
public interface IRepository<TContext, TEntity>
    where TContext : DbContext
    where TEntity : class
{
    TContext DbContext { get; }

    IQueryable<TEntity> Set();

    int Add(TEntity entity);

    Task<int> AddAsync(TEntity entity);

    int Add(List<TEntity> entities);

    Task<int> AddAsync(List<TEntity> entities);

    int Update(TEntity entity);

    Task<int> UpdateAsync(TEntity entity);

    int Update(List<TEntity> entities);

    Task<int> UpdateAsync(List<TEntity> entities);

    /// <summary>
    /// Overloads that take property lambdas limit the update to the named members; the tuple form
    /// also carries a value to write for each one.
    /// </summary>
    int Update(TEntity entity, params Expression<Func<TEntity, object>>[] properties);

    Task<int> UpdateAsync(TEntity entity, params Expression<Func<TEntity, object>>[] properties);

    int Update(List<TEntity> entities, params Expression<Func<TEntity, object>>[] properties);

    Task<int> UpdateAsync(List<TEntity> entities, params Expression<Func<TEntity, object>>[] properties);

    int Update(List<TEntity> entities, params (Expression<Func<TEntity, object>>, object?)[] propertyValues);

    Task<int> UpdateAsync(List<TEntity> entities, params (Expression<Func<TEntity, object>>, object?)[] propertyValues);

    /// <summary>
    /// UpdateWithout is the reverse: every property is written except the ones listed.
    /// </summary>
    int UpdateWithout(TEntity entity, params Expression<Func<TEntity, object>>[] properties);

    Task<int> UpdateWithoutAsync(TEntity entity, params Expression<Func<TEntity, object>>[] properties);

    int Delete(TEntity entity);

    Task<int> DeleteAsync(TEntity entity);

    int Delete(List<TEntity> entities);

    Task<int> DeleteAsync(List<TEntity> entities);

    int ExecuteDelete(Expression<Func<TEntity, bool>> predicate);

    Task<int> ExecuteDeleteAsync(Expression<Func<TEntity, bool>> predicate);

    int ExecuteUpdate(Expression<Func<TEntity, bool>> predicate, Action<UpdateSettersBuilder<TEntity>> setters);

    Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> predicate, Action<UpdateSettersBuilder<TEntity>> setters);
}
