/*
 * Generic CRUD service that works in Dtos over a repository of entities. Reads start from Set,
 * which projects the entity set into Dtos with AutoMapper without change tracking; paging, list,
 * first and exists queries all filter that projection. Each write first validates every Dto
 * against the FluentValidation rule set named after the operation ("Add", "Update" or "Delete"),
 * throwing on the first failure. It then maps the Dtos to entities and calls the matching
 * repository method. List overloads return 0 for an empty list before validating. Key and
 * predicate overloads of Update and Delete load the matching Dtos through ToList and then reuse
 * the list path, while ExecuteDelete maps its predicate and deletes in one repository call with no
 * load or validation.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Common.EntityFramework.Services.Interfaces;
using Common.NETCore;
using Common.NETCore.Helpers;
using Common.NETCore.Utility;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Entities;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Service.Service
{
    /// <summary>
    /// 基础服务
    /// </summary>
    public class BaseService<Context, Entity, Dto>(IRepository<Context, Entity> repository, IMapper mapper, IValidator<Dto> validator) :
        IBaseService<Context, Entity, Dto>
        where Context : BaseContext
        where Entity : BaseEntity
        where Dto : BaseDto
    {
        /// <summary>
        /// 通用数据仓库
        /// </summary>
        public IRepository<Context, Entity> Repository { get; } = repository;

        /// <summary>
        /// AutoMapper对象映射器
        /// </summary>
        public IMapper Mapper { get; } = mapper;

        /// <summary>
        /// FluentValidation对象验证器
        /// </summary>
        public IValidator<Dto> Validator { get; } = validator;

        #region Set
        /// <summary>
        /// 获取Dto查询集（无跟踪）
        /// </summary>
        /// <returns>Dto查询集（无跟踪）</returns>
        public virtual IQueryable<Dto> Set()
        {
            // AsNoTracking keeps the returned Dtos detached from the context. ProjectTo builds the
            // select from the mapping configuration, so only mapped columns are read, and later
            // Where clauses on Dto members are translated against the projection.
            return Repository.Set().AsNoTracking().ProjectTo<Dto>(Mapper.ConfigurationProvider);
        }

        /// <summary>
        /// 获取Dto查询集（无跟踪）
        /// </summary>
        /// <typeparam name="TDto">TDto</typeparam>
        /// <typeparam name="TEntity">TEntity</typeparam>
        /// <returns>Dto查询集（无跟踪）</returns>
        public virtual IQueryable<TDto> Set<TDto, TEntity>() where TDto : BaseDto where TEntity : BaseEntity
        {
            // Reads any entity set of the repository's DbContext, not only Entity, so a mapping
            // from TEntity to TDto must exist in the same configuration.
            return Repository.DbContext.Set<TEntity>().AsNoTracking().ProjectTo<TDto>(Mapper.ConfigurationProvider);
        }
        #endregion Set

        #region Query
        #region ToPage
        /// <summary>
        /// 转换为分页
        /// </summary>
        /// <param name="page">page</param>
        /// <returns>IPage<Dto></returns>
        public virtual IPage<Dto> ToPage(Page page)
        {
            // The paging extension runs on the projected query, so the page and its metadata come
            // from Dtos.
            return Set().ToPage(page);
        }

        /// <summary>
        /// 转换为分页
        /// </summary>
        /// <param name="page">page</param>
        /// <returns>IPage<Dto></returns>
        public virtual Task<IPage<Dto>> ToPageAsync(Page page)
        {
            return Set().ToPageAsync(page);
        }
        #endregion ToPage

        #region GetPage
        /// <summary>
        /// 获取分页集合
        /// </summary>
        /// <param name="page">page</param>
        /// <returns>List<Dto></returns>
        public virtual List<Dto> GetPage(Page page)
        {
            // Returns only the rows of the requested page, with no total count, unlike ToPage.
            return Set().GetPage(page).ToList();
        }

        /// <summary>
        /// 获取分页集合
        /// </summary>
        /// <param name="page">page</param>
        /// <returns>List<Dto></returns>
        public virtual Task<List<Dto>> GetPageAsync(Page page)
        {
            return Set().GetPage(page).ToListAsync();
        }
        #endregion GetPage

        #region ToList
        /// <summary>
        /// 转换为集合
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>List<Dto></returns>
        public virtual List<Dto> ToList(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            // The Dto predicate is applied after projection and run when ToList executes the
            // query.
            return Set().Where(whereExpressionDto).ToList();
        }

        /// <summary>
        /// 转换为集合
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>List<Dto></returns>
        public virtual Task<List<Dto>> ToListAsync(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            return Set().Where(whereExpressionDto).ToListAsync();
        }
        #endregion ToList

        #region FirstOrDefault
        /// <summary>
        /// 获取第一条
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>Dto</returns>
        public virtual Dto? FirstOrDefault(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            // No ordering is added, so when several rows match, which one comes back depends on
            // the database's order.
            return Set().FirstOrDefault(whereExpressionDto);
        }

        /// <summary>
        /// 获取第一条
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>Dto</returns>
        public virtual Task<Dto?> FirstOrDefaultAsync(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            return Set().FirstOrDefaultAsync(whereExpressionDto);
        }

        /// <summary>
        /// 获取第一条
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <returns>Dto</returns>
        public virtual Dto? FirstOrDefault(string keyValue)
        {
            // Key lookup used by Delete(string) to load the Dto before deleting it.
            return FirstOrDefault(e => e.Id == keyValue);
        }

        /// <summary>
        /// 获取第一条
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <returns>Dto</returns>
        public virtual Task<Dto?> FirstOrDefaultAsync(string keyValue)
        {
            return FirstOrDefaultAsync(e => e.Id == keyValue);
        }
        #endregion FirstOrDefault

        #region Any
        /// <summary>
        /// 是否存在满足条件的Entity
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>Entity</returns>
        public virtual bool Any(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            // Checks existence through the projection without materializing any Dto.
            return Set().Any(whereExpressionDto);
        }

        /// <summary>
        /// 是否存在满足条件的Entity
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>Entity</returns>
        public virtual Task<bool> AnyAsync(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            return Set().AnyAsync(whereExpressionDto);
        }
        #endregion Any
        #endregion Query

        #region Mutation
        #region Add
        /// <summary>
        /// 新增Dto
        /// </summary>
        /// <param name="dto">dto</param>
        /// <returns>新增成功返回1，失败返回0</returns>
        public virtual int Add(Dto dto)
        {
            // nameof(Add) yields "Add", so only that rule set runs. A failure throws here, before
            // any mapping or repository call.
            ValidateDto(dto, nameof(Add));

            var entity = Mapper.Map<Entity>(dto);
            // Returns whatever count the repository's Add reports for the single entity.
            return Repository.Add(entity);
        }

        /// <summary>
        /// 新增Dto
        /// </summary>
        /// <param name="dto">dto</param>
        /// <returns>新增成功返回1，失败返回0</returns>
        public virtual async Task<int> AddAsync(Dto dto)
        {
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context.
            await ValidateDtoAsync(dto, nameof(Add)).ConfigureAwait(false);

            var entity = Mapper.Map<Entity>(dto);
            return await Repository.AddAsync(entity).ConfigureAwait(false);
        }

        /// <summary>
        /// 批量新增Dto
        /// </summary>
        /// <param name="dtos">dot</param>
        /// <returns>新增成功的条数</returns>
        public virtual int Add(List<Dto> dtos)
        {
            // An empty list returns 0 before validation, mapping or any repository call.
            if (dtos.Count == 0)
            {
                return 0;
            }

            // Each Dto is validated in order. The first invalid one throws, so none of the list
            // reaches the repository.
            ValidateDtos(dtos, nameof(Add));

            // The whole list is mapped at once and handed to the repository as one batch.
            var entities = Mapper.Map<List<Entity>>(dtos);
            return Repository.Add(entities);
        }

        /// <summary>
        /// 批量新增Dto
        /// </summary>
        /// <param name="dtos">dot</param>
        /// <returns>新增成功的条数</returns>
        public virtual async Task<int> AddAsync(List<Dto> dtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            await ValidateDtosAsync(dtos, nameof(Add)).ConfigureAwait(false);

            var entities = Mapper.Map<List<Entity>>(dtos);
            return await Repository.AddAsync(entities).ConfigureAwait(false);
        }
        #endregion Add

        #region Update
        /// <summary>
        /// 根据主键修改Dto
        /// </summary>
        /// <param name="dto">dto</param>
        /// <returns>修改成功的条数</returns>
        public virtual int Update(Dto dto)
        {
            // Updates use the "Update" rule set, so a validator needs rules in that set for
            // anything to be checked.
            ValidateDto(dto, nameof(Update));

            var entity = Mapper.Map<Entity>(dto);
            return Repository.Update(entity);
        }

        /// <summary>
        /// 根据主键修改Dto
        /// </summary>
        /// <param name="dto">dto</param>
        /// <returns>修改成功的条数</returns>
        public virtual async Task<int> UpdateAsync(Dto dto)
        {
            await ValidateDtoAsync(dto, nameof(Update)).ConfigureAwait(false);

            var entity = Mapper.Map<Entity>(dto);
            return await Repository.UpdateAsync(entity).ConfigureAwait(false);
        }

        /// <summary>
        /// 批量根据主键修改Dto
        /// </summary>
        /// <param name="dtos">dot</param>
        /// <returns>修改成功的条数</returns>
        public virtual int Update(List<Dto> dtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            // Same all-or-nothing validation as batch Add, with the "Update" rule set.
            ValidateDtos(dtos, nameof(Update));

            var entities = Mapper.Map<List<Entity>>(dtos);
            return Repository.Update(entities);
        }

        /// <summary>
        /// 批量根据主键修改Dto
        /// </summary>
        /// <param name="dtos">dot</param>
        /// <returns>修改成功的条数</returns>
        public virtual async Task<int> UpdateAsync(List<Dto> dtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            await ValidateDtosAsync(dtos, nameof(Update)).ConfigureAwait(false);

            var entities = Mapper.Map<List<Entity>>(dtos);
            return await Repository.UpdateAsync(entities).ConfigureAwait(false);
        }

        /// <summary>
        /// 根据条件修改Dto
        /// </summary>
        /// <param name="dto">dto</param>
        /// <param name="whereExpressionDtos">whereExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual int Update(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            // The trailing arguments are Dto member selectors. They are mapped one by one to
            // Entity selectors and given to the repository with the entity.
            ValidateDto(dto, nameof(Update));

            var entity = Mapper.Map<Entity>(dto);

            var expressions = MapExpressions(whereExpressionDtos);
            return Repository.Update(entity, expressions);
        }

        /// <summary>
        /// 根据条件修改Dto
        /// </summary>
        /// <param name="dto">dto</param>
        /// <param name="whereExpressionDtos">whereExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual async Task<int> UpdateAsync(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            await ValidateDtoAsync(dto, nameof(Update)).ConfigureAwait(false);

            var entity = Mapper.Map<Entity>(dto);

            // An empty selector array is turned into an empty Entity array without calling the
            // mapper.
            var expressions = MapExpressions(whereExpressionDtos);
            return await Repository.UpdateAsync(entity, expressions).ConfigureAwait(false);
        }

        /// <summary>
        /// 批量根据条件修改Dto
        /// </summary>
        /// <param name="dtos">dtos</param>
        /// <param name="whereExpressionDtos">whereExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual int Update(List<Dto> dtos, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            ValidateDtos(dtos, nameof(Update));

            var entities = Mapper.Map<List<Entity>>(dtos);

            // The same selectors are applied to every entity in the batch.
            var expressions = MapExpressions(whereExpressionDtos);
            return Repository.Update(entities, expressions);
        }

        /// <summary>
        /// 批量根据条件修改Dto
        /// </summary>
        /// <param name="dtos">dtos</param>
        /// <param name="whereExpressionDtos">whereExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual async Task<int> UpdateAsync(List<Dto> dtos, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            await ValidateDtosAsync(dtos, nameof(Update)).ConfigureAwait(false);

            var entities = Mapper.Map<List<Entity>>(dtos);

            var expressions = MapExpressions(whereExpressionDtos);
            return await Repository.UpdateAsync(entities, expressions).ConfigureAwait(false);
        }

        /// <summary>
        /// 批量根据条件修改Dto
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <param name="whereExpressionDtos">whereExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual int Update(Expression<Func<Dto, bool>> whereExpressionDto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            // Loads every matching Dto into memory first, then validates and updates each through
            // the list overload. When nothing matches, the list is empty and 0 is returned.
            var dtos = ToList(whereExpressionDto);
            return Update(dtos, whereExpressionDtos);
        }

        /// <summary>
        /// 批量根据条件修改Dto
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <param name="whereExpressionDtos">whereExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual async Task<int> UpdateAsync(Expression<Func<Dto, bool>> whereExpressionDto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            // The query finishes before validation starts, so a failing Dto throws after the read
            // but before any write.
            var dtos = await ToListAsync(whereExpressionDto).ConfigureAwait(false);
            return await UpdateAsync(dtos, whereExpressionDtos).ConfigureAwait(false);
        }

        /// <summary>
        /// 批量根据条件修改Dto
        /// </summary>
        /// <param name="dtos">dtos</param>
        /// <param name="propertyExpressionDtos">propertyExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual int Update(List<Dto> dtos, params (Expression<Func<Dto, object>>, object?)[] propertyExpressionDtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            ValidateDtos(dtos, nameof(Update));

            var entities = Mapper.Map<List<Entity>>(dtos);

            // Each tuple pairs a Dto member selector with a value. Only the selector is mapped to
            // the Entity; the value is passed on unchanged.
            var expressions = MapExpressionValues(propertyExpressionDtos);
            return Repository.Update(entities, expressions);
        }

        /// <summary>
        /// 批量根据条件修改Dto
        /// </summary>
        /// <param name="dtos">dtos</param>
        /// <param name="propertyExpressionDtos">propertyExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual async Task<int> UpdateAsync(List<Dto> dtos, params (Expression<Func<Dto, object>>, object?)[] propertyExpressionDtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            await ValidateDtosAsync(dtos, nameof(Update)).ConfigureAwait(false);

            var entities = Mapper.Map<List<Entity>>(dtos);

            var expressions = MapExpressionValues(propertyExpressionDtos);
            return await Repository.UpdateAsync(entities, expressions).ConfigureAwait(false);
        }

        /// <summary>
        /// 批量根据条件修改Dto
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <param name="propertyExpressionDtos">propertyExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual int Update(Expression<Func<Dto, bool>> whereExpressionDto, params (Expression<Func<Dto, object>>, object?)[] propertyExpressionDtos)
        {
            // Loads the matches, then applies the same selector and value pairs to every loaded
            // entity.
            var dtos = ToList(whereExpressionDto);
            return Update(dtos, propertyExpressionDtos);
        }

        /// <summary>
        /// 批量根据条件修改Dto
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <param name="propertyExpressionDtos">propertyExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual async Task<int> UpdateAsync(Expression<Func<Dto, bool>> whereExpressionDto, params (Expression<Func<Dto, object>>, object?)[] propertyExpressionDtos)
        {
            var dtos = await ToListAsync(whereExpressionDto).ConfigureAwait(false);
            return await UpdateAsync(dtos, propertyExpressionDtos).ConfigureAwait(false);
        }

        /// <summary>
        /// （不包含属性外）根据主键修改Dto
        /// </summary>
        /// <param name="dto">dto</param>
        /// <param name="whereExpressionDtos">whereExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual int UpdateWithout(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            // Validated with the "Update" rule set as well; the selectors go to the repository's
            // UpdateWithout instead of Update.
            ValidateDto(dto, nameof(Update));

            var entity = Mapper.Map<Entity>(dto);

            var expressions = MapExpressions(whereExpressionDtos);
            return Repository.UpdateWithout(entity, expressions);
        }

        /// <summary>
        /// （不包含属性外）根据主键修改Dto
        /// </summary>
        /// <param name="dto">dto</param>
        /// <param name="whereExpressionDtos">whereExpressionDtos</param>
        /// <returns>修改成功的条数</returns>
        public virtual async Task<int> UpdateWithoutAsync(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            await ValidateDtoAsync(dto, nameof(Update)).ConfigureAwait(false);

            var entity = Mapper.Map<Entity>(dto);

            var expressions = MapExpressions(whereExpressionDtos);
            return await Repository.UpdateWithoutAsync(entity, expressions).ConfigureAwait(false);
        }
        #endregion Update

        #region Delete
        /// <summary>
        /// 根据主键删除Dto
        /// </summary>
        /// <param name="dto">dto</param>
        /// <returns>删除成功的条数</returns>
        public virtual int Delete(Dto dto)
        {
            // Even a delete validates the whole Dto, using the "Delete" rule set, before the
            // entity is mapped and removed.
            ValidateDto(dto, nameof(Delete));

            var entity = Mapper.Map<Entity>(dto);
            return Repository.Delete(entity);
        }

        /// <summary>
        /// 根据主键删除Dto
        /// </summary>
        /// <param name="dto">dto</param>
        /// <returns>删除成功的条数</returns>
        public virtual async Task<int> DeleteAsync(Dto dto)
        {
            await ValidateDtoAsync(dto, nameof(Delete)).ConfigureAwait(false);

            var entity = Mapper.Map<Entity>(dto);
            return await Repository.DeleteAsync(entity).ConfigureAwait(false);
        }

        /// <summary>
        /// 批量根据主键删除Dto
        /// </summary>
        /// <param name="dtos">dtos</param>
        /// <returns>删除成功的条数</returns>
        public virtual int Delete(List<Dto> dtos)
        {
            // Empty input returns 0; otherwise every Dto must pass the "Delete" rule set before
            // any row is deleted.
            if (dtos.Count == 0)
            {
                return 0;
            }

            ValidateDtos(dtos, nameof(Delete));

            var entities = Mapper.Map<List<Entity>>(dtos);
            return Repository.Delete(entities);
        }

        /// <summary>
        /// 批量根据主键删除Dto
        /// </summary>
        /// <param name="dtos">dtos</param>
        /// <returns>删除成功的条数</returns>
        public virtual async Task<int> DeleteAsync(List<Dto> dtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            await ValidateDtosAsync(dtos, nameof(Delete)).ConfigureAwait(false);

            var entities = Mapper.Map<List<Entity>>(dtos);
            return await Repository.DeleteAsync(entities).ConfigureAwait(false);
        }

        /// <summary>
        /// 根据主键删除Entity
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <returns>删除成功的条数</returns>
        public virtual int Delete(string keyValue)
        {
            // Reads the row first so the delete goes through the full Dto path, including Delete
            // validation, and the result is checked with Guard.NotNull before that.
            var dto = FirstOrDefault(keyValue);
            Guard.NotNull(dto);
            return Delete(dto);
        }

        /// <summary>
        /// 根据主键删除Entity
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <returns>删除成功的条数</returns>
        public virtual async Task<int> DeleteAsync(string keyValue)
        {
            var dto = await FirstOrDefaultAsync(keyValue).ConfigureAwait(false);
            Guard.NotNull(dto);
            return await DeleteAsync(dto).ConfigureAwait(false);
        }

        /// <summary>
        /// 批量根据主键删除Entity
        /// </summary>
        /// <param name="keyValues">主键集合</param>
        /// <returns>删除成功的条数</returns>
        public virtual int Delete(List<string> keyValues)
        {
            // Becomes a Dto predicate and goes through Delete(Expression), which loads then
            // deletes. An empty key list matches nothing, so the result is 0.
            return Delete(e => keyValues.Contains(e.Id!));
        }

        /// <summary>
        /// 批量根据主键删除Entity
        /// </summary>
        /// <param name="keyValues">主键集合</param>
        /// <returns>删除成功的条数</returns>
        public virtual Task<int> DeleteAsync(List<string> keyValues)
        {
            return DeleteAsync(e => keyValues.Contains(e.Id!));
        }

        /// <summary>
        /// 批量删除Entity
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>删除成功的条数</returns>
        public virtual int Delete(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            // Rows are loaded, validated and deleted as a batch; compare ExecuteDelete, which
            // skips loading and validation.
            var dtos = ToList(whereExpressionDto);
            return Delete(dtos);
        }

        /// <summary>
        /// 批量删除Entity
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>删除成功的条数</returns>
        public virtual async Task<int> DeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            // The query result is awaited before validation starts, so a validation failure leaves
            // every row in place.
            var dtos = await ToListAsync(whereExpressionDto).ConfigureAwait(false);
            return await DeleteAsync(dtos).ConfigureAwait(false);
        }
        #endregion Delete

        #region ExecuteMutation
        /// <summary>
        /// 批量删除Entity
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>删除成功的条数</returns>
        public virtual int ExecuteDelete(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            // The Dto predicate is mapped to an Entity predicate and given to the repository in
            // one call. No Dto is loaded and no validator runs.
            var predicate = MapperHelper.Map<Expression<Func<Entity, bool>>>(whereExpressionDto);
            return Repository.ExecuteDelete(predicate);
        }

        /// <summary>
        /// 批量删除Entity
        /// </summary>
        /// <param name="whereExpressionDto">whereExpressionDto</param>
        /// <returns>删除成功的条数</returns>
        public virtual Task<int> ExecuteDeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            // Returns the repository's task without awaiting it.
            var predicate = MapperHelper.Map<Expression<Func<Entity, bool>>>(whereExpressionDto);
            return Repository.ExecuteDeleteAsync(predicate);
        }
        #endregion ExecuteMutation
        #endregion Mutation

        #region Helper
        /// <summary>
        /// IncludeRuleSets limits the run to the named rule set, and ThrowOnFailures makes Validate
        /// throw a validation exception instead of returning a failed result.
        /// </summary>
        private void ValidateDto(Dto dto, string ruleSet)
        {
            Validator.Validate(dto, options =>
            {
                options.IncludeRuleSets(ruleSet);
                options.ThrowOnFailures();
            });
        }

        /// <summary>
        /// The token defaults to none; callers in this class never pass one.
        /// </summary>
        private Task ValidateDtoAsync(Dto dto, string ruleSet, CancellationToken cancellationToken = default)
        {
            return Validator.ValidateAsync(dto, options =>
            {
                options.IncludeRuleSets(ruleSet);
                options.ThrowOnFailures();
            }, cancellationToken);
        }

        /// <summary>
        /// Validates one by one; an exception stops the loop, so later Dtos are not checked.
        /// </summary>
        private void ValidateDtos(IEnumerable<Dto> dtos, string ruleSet)
        {
            foreach (var dto in dtos)
            {
                ValidateDto(dto, ruleSet);
            }
        }

        /// <summary>
        /// Awaits each validation in turn rather than running them in parallel, so the first
        /// failure ends the loop.
        /// </summary>
        private async Task ValidateDtosAsync(IEnumerable<Dto> dtos, string ruleSet, CancellationToken cancellationToken = default)
        {
            foreach (var dto in dtos)
            {
                await ValidateDtoAsync(dto, ruleSet, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shared by the selector-based Update and UpdateWithout overloads. An empty input returns
        /// an empty array, so no mapping is attempted.
        /// </summary>
        private static Expression<Func<Entity, object>>[] MapExpressions(Expression<Func<Dto, object>>[] expressions)
        {
            if (expressions.Length == 0)
            {
                return [];
            }

            // Each Dto selector is mapped separately, keeping the input order.
            return expressions.Select(expression => MapperHelper.Map<Expression<Func<Entity, object>>>(expression)).ToArray();
        }

        /// <summary>
        /// Like MapExpressions, but for selector and value pairs: the value in Item2 is copied
        /// unchanged beside the mapped selector.
        /// </summary>
        private static (Expression<Func<Entity, object>>, object?)[] MapExpressionValues((Expression<Func<Dto, object>>, object?)[] expressions)
        {
            if (expressions.Length == 0)
            {
                return [];
            }

            return expressions.Select(expression => (MapperHelper.Map<Expression<Func<Entity, object>>>(expression.Item1), expression.Item2)).ToArray();
        }
        #endregion Helper
    }
}
