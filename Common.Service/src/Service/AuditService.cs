/*
 * Adds an add-or-update entry point and enable/disable switching on top of BaseService, for
 * entities that carry an IsEnable flag. AddOrUpdate chooses between the inherited Add and Update
 * by whether a key was supplied, so the inherited validation rule sets still apply. Every Enable
 * and Disable overload turns its input (one key, a key list or a Dto predicate) into an Entity
 * predicate. It passes that predicate to SetEnable or SetEnableAsync, which issue a single
 * repository ExecuteUpdate writing true or false to IsEnable. These paths load no Dtos and run no
 * validator, and they return the count the repository reports.
 */
using AutoMapper;
using Common.EntityFramework.Services.Interfaces;
using Common.NETCore.Helpers;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Entities;
using Common.Service.Services.Interfaces;
using FluentValidation;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Common.Service.Service
{
    /// <summary>
    /// 审计服务
    /// </summary>
    public partial class AuditService<Context, Entity, Dto>(IRepository<Context, Entity> repository, IMapper mapper, IValidator<Dto> validator) :
        BaseService<Context, Entity, Dto>(repository, mapper, validator), IAuditService<Context, Entity, Dto>
        where Context : AuditContext
        where Entity : AuditEntity
        where Dto : AuditDto
    {
        #region AddOrUpdate
        /// <summary>
        /// 新增或修改实体
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <param name="dto">传输实体</param>
        /// <returns>影响行数</returns>
        public virtual int AddOrUpdate(string keyValue, Dto dto)
        {
            // A null, empty or whitespace-only key, such as "  ", is treated as no key, and the
            // dto is added.
            if (string.IsNullOrWhiteSpace(keyValue))
            {
                return Add(dto);
            }
            else
            {
                // The key argument overwrites any Id already on the dto, and it changes the
                // caller's instance before Update validates it.
                dto.Id = keyValue;
                return Update(dto);
            }
        }

        /// <summary>
        /// 新增或修改实体
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <param name="dto">传输实体</param>
        /// <returns>影响行数</returns>
        public virtual Task<int> AddOrUpdateAsync(string keyValue, Dto dto)
        {
            // Same key test as the synchronous version; the task from AddAsync or UpdateAsync is
            // returned without awaiting.
            if (string.IsNullOrWhiteSpace(keyValue))
            {
                return AddAsync(dto);
            }
            else
            {
                dto.Id = keyValue;
                return UpdateAsync(dto);
            }
        }
        #endregion AddOrUpdate

        #region Enable
        /// <summary>
        /// 设为启用
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <returns>影响行数</returns>
        public virtual int Enable(string keyValue)
        {
            // The key is captured in the expression and compared with the entity Id inside the
            // repository's update.
            return SetEnable(e => e.Id == keyValue, true);
        }

        /// <summary>
        /// 设为启用
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <returns>影响行数</returns>
        public virtual Task<int> EnableAsync(string keyValue)
        {
            return SetEnableAsync(e => e.Id == keyValue, true);
        }

        /// <summary>
        /// 设为启用
        /// </summary>
        /// <param name="keyValues">主键集合</param>
        /// <returns>影响行数</returns>
        public virtual int Enable(List<string> keyValues)
        {
            // Every row whose Id is in the list is switched. With an empty list no Id satisfies
            // Contains, so no row matches.
            return SetEnable(BuildKeyPredicate(keyValues), true);
        }

        /// <summary>
        /// 设为启用
        /// </summary>
        /// <param name="keyValues">主键集合</param>
        /// <returns>影响行数</returns>
        public virtual Task<int> EnableAsync(List<string> keyValues)
        {
            return SetEnableAsync(BuildKeyPredicate(keyValues), true);
        }

        /// <summary>
        /// 设为启用
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>影响行数</returns>
        public virtual int Enable(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            // The caller filters on Dto members; the condition is translated into an Entity
            // predicate before the update runs.
            return SetEnable(MapPredicate(whereExpressionDto), true);
        }

        /// <summary>
        /// 设为启用
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>影响行数</returns>
        public virtual Task<int> EnableAsync(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            return SetEnableAsync(MapPredicate(whereExpressionDto), true);
        }
        #endregion Enable

        #region Disable
        /// <summary>
        /// 设为禁用
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <returns>影响行数</returns>
        public virtual int Disable(string keyValue)
        {
            return SetEnable(e => e.Id == keyValue, false);
        }

        /// <summary>
        /// 设为禁用
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <returns>影响行数</returns>
        public virtual Task<int> DisableAsync(string keyValue)
        {
            return SetEnableAsync(e => e.Id == keyValue, false);
        }

        /// <summary>
        /// 设为禁用
        /// </summary>
        /// <param name="keyValues">主键集合</param>
        /// <returns>影响行数</returns>
        public virtual int Disable(List<string> keyValues)
        {
            return SetEnable(BuildKeyPredicate(keyValues), false);
        }

        /// <summary>
        /// 设为禁用
        /// </summary>
        /// <param name="keyValues">主键集合</param>
        /// <returns>影响行数</returns>
        public virtual Task<int> DisableAsync(List<string> keyValues)
        {
            return SetEnableAsync(BuildKeyPredicate(keyValues), false);
        }

        /// <summary>
        /// 设为禁用
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>影响行数</returns>
        public virtual int Disable(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            return SetEnable(MapPredicate(whereExpressionDto), false);
        }

        /// <summary>
        /// 设为禁用
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>影响行数</returns>
        public virtual Task<int> DisableAsync(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            return SetEnableAsync(MapPredicate(whereExpressionDto), false);
        }
        #endregion Disable

        #region Helper
        /// <summary>
        /// Sets IsEnable to the given flag on every entity matching the predicate, in one
        /// repository call, and returns the count that call reports.
        /// </summary>
        private int SetEnable(Expression<Func<Entity, bool>> predicate, bool isEnable)
        {
            return Repository.ExecuteUpdate(predicate, setters =>
                setters.SetProperty(entity => entity.IsEnable, isEnable));
        }

        /// <summary>
        /// Asynchronous form of SetEnable; it returns the repository's task directly.
        /// </summary>
        private Task<int> SetEnableAsync(Expression<Func<Entity, bool>> predicate, bool isEnable)
        {
            return Repository.ExecuteUpdateAsync(predicate, setters =>
                setters.SetProperty(entity => entity.IsEnable, isEnable));
        }

        /// <summary>
        /// The list is captured by reference, so it is read when the update runs, not when the
        /// predicate is built. The ! only silences the nullable warning on Id.
        /// </summary>
        private static Expression<Func<Entity, bool>> BuildKeyPredicate(List<string> keyValues)
        {
            return e => keyValues.Contains(e.Id!);
        }

        /// <summary>
        /// Converts a Dto predicate into an Entity predicate through MapperHelper, so that callers
        /// never reference Entity members.
        /// </summary>
        private static Expression<Func<Entity, bool>> MapPredicate(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            return MapperHelper.Map<Expression<Func<Entity, bool>>>(whereExpressionDto);
        }
        #endregion Helper
    }
}
