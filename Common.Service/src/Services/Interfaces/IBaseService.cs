using System.Linq.Expressions;
using AutoMapper;
using Common.EntityFramework.Services.Interfaces;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Entities;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using FluentValidation;

namespace Common.Service.Services.Interfaces;

/// <summary>
/// 基础数据服务接口
/// </summary>
/// <typeparam name="Context">数据源链接接口上下文类型</typeparam>
/// <typeparam name="Entity">数据底层实体接口类型</typeparam>
/// <typeparam name="Dto">数据传输接口模型类型</typeparam>
public interface IBaseService<Context, Entity, Dto> where Context : BaseContext
    where Entity : BaseEntity where Dto : BaseDto
{
    /// <summary>
    /// 实体数据仓储
    /// </summary>
    IRepository<Context, Entity> Repository { get; }


    /// <summary>
    /// 映射（数据传输模型与实体类型互映射）
    /// </summary>
    IMapper Mapper { get; }


    /// <summary>
    /// 验证器（数据传输模型类型验证）
    /// </summary>
    IValidator<Dto> Validator { get; }


    /// <summary>
    /// 数据查询集
    /// </summary>
    /// <returns></returns>
    IQueryable<Dto> Set();


    /// <summary>
    /// 数据查询集（指定映射类型）
    /// </summary>
    /// <typeparam name="TDto"></typeparam>
    /// <typeparam name="TEntity"></typeparam>
    /// <returns></returns>
    IQueryable<TDto> Set<TDto, TEntity>() where TDto : BaseDto where TEntity : BaseEntity;


    /// <summary>
    /// 分页数据结果
    /// </summary>
    /// <param name="pager"></param>
    /// <returns></returns>
    IPage<Dto> ToPage(Page pager);

    /// <summary>
    /// 分页数据结果
    /// </summary>
    /// <param name="pager"></param>
    /// <returns></returns>
    Task<IPage<Dto>> ToPageAsync(Page pager);


    /// <summary>
    /// 分页结果
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    List<Dto> GetPage(Page page);

    /// <summary>
    /// 分页结果
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    Task<List<Dto>> GetPageAsync(Page page);


    /// <summary>
    /// 数据集合
    /// </summary>
    /// <param name="whereExpressionDto">查询条件</param>
    /// <returns></returns>
    List<Dto> ToList(Expression<Func<Dto, bool>> whereExpressionDto);

    /// <summary>
    /// 数据集合
    /// </summary>
    /// <param name="whereExpressionDto">查询条件</param>
    /// <returns></returns>
    Task<List<Dto>> ToListAsync(Expression<Func<Dto, bool>> whereExpressionDto);


    /// <summary>
    /// 首条数据
    /// </summary>
    /// <param name="whereExpressionDto">查询条件</param>
    /// <returns></returns>
    Dto? FirstOrDefault(Expression<Func<Dto, bool>> whereExpressionDto);

    /// <summary>
    /// 首条数据
    /// </summary>
    /// <param name="whereExpressionDto">查询条件</param>
    /// <returns></returns>
    Task<Dto?> FirstOrDefaultAsync(Expression<Func<Dto, bool>> whereExpressionDto);


    /// <summary>
    /// 首条数据
    /// </summary>
    /// <param name="keyValue">主键值</param>
    /// <returns></returns>
    Dto? FirstOrDefault(string keyValue);

    /// <summary>
    /// 首条数据
    /// </summary>
    /// <param name="keyValue">主键值</param>
    /// <returns></returns>
    Task<Dto?> FirstOrDefaultAsync(string keyValue);


    /// <summary>
    /// 是否存在记录
    /// </summary>
    /// <param name="whereExpressionDto">查询条件</param>
    /// <returns></returns>
    bool Any(Expression<Func<Dto, bool>> whereExpressionDto);

    /// <summary>
    /// 是否存在记录
    /// </summary>
    /// <param name="whereExpressionDto">查询条件</param>
    /// <returns></returns>
    Task<bool> AnyAsync(Expression<Func<Dto, bool>> whereExpressionDto);


    /// <summary>
    /// 新增
    /// </summary>
    /// <param name="dto">数据传输模型</param>
    /// <returns></returns>
    int Add(Dto dto);

    /// <summary>
    /// 新增
    /// </summary>
    /// <param name="dto">数据传输模型</param>
    /// <returns></returns>
    Task<int> AddAsync(Dto dto);

    /// <summary>
    /// 新增
    /// </summary>
    /// <param name="dtos">数据传输模型集合</param>
    /// <returns></returns>
    int Add(List<Dto> dtos);

    /// <summary>
    /// 新增
    /// </summary>
    /// <param name="dtos">数据传输模型集合</param>
    /// <returns></returns>
    Task<int> AddAsync(List<Dto> dtos);


    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="dto">数据传输模型</param>
    /// <returns></returns>
    int Update(Dto dto);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="dto">数据传输模型</param>
    /// <returns></returns>
    Task<int> UpdateAsync(Dto dto);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="dtos">数据传输模型集合</param>
    /// <returns></returns>
    int Update(List<Dto> dtos);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="dtos">数据传输模型集合</param>
    /// <returns></returns>
    Task<int> UpdateAsync(List<Dto> dtos);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="dto">数据传输模型</param>
    /// <param name="whereExpressionDtos">数据传输模型表达式集合</param>
    /// <returns></returns>
    int Update(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="dto">数据传输模型</param>
    /// <param name="whereExpressionDtos">数据传输模型表达式集合</param>
    /// <returns></returns>
    Task<int> UpdateAsync(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="dtos">数据传输模型集合</param>
    /// <param name="whereExpressionDtos">数据传输模型表达式集合</param>
    /// <returns></returns>
    int Update(List<Dto> dtos, params Expression<Func<Dto, object>>[] whereExpressionDtos);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="dtos">数据传输模型集合</param>
    /// <param name="whereExpressionDtos">数据传输模型表达式集合</param>
    /// <returns></returns>
    Task<int> UpdateAsync(List<Dto> dtos, params Expression<Func<Dto, object>>[] whereExpressionDtos);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式树</param>
    /// <param name="whereExpressionDtos">数据传输模型表达式集合</param>
    /// <returns></returns>
    int Update(Expression<Func<Dto, bool>> whereExpressionDto, params Expression<Func<Dto, object>>[] whereExpressionDtos);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式</param>
    /// <param name="whereExpressionDtos">数据传输模型表达式集合</param>
    /// <returns></returns>
    Task<int> UpdateAsync(Expression<Func<Dto, bool>> whereExpressionDto, params Expression<Func<Dto, object>>[] whereExpressionDtos);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="dtos">数据传输模型集合</param>
    /// <param name="propertyExpressionDtos">数据传输模型属性表达式与值集合</param>
    /// <returns></returns>
    int Update(List<Dto> dtos, params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="dtos">数据传输模型集合</param>
    /// <param name="propertyExpressionDtos">数据传输模型属性表达式与值集合</param>
    /// <returns></returns>
    Task<int> UpdateAsync(List<Dto> dtos, params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式</param>
    /// <param name="propertyExpressionDtos">数据传输模型属性表达式与值集合</param>
    /// <returns></returns>
    int Update(Expression<Func<Dto, bool>> whereExpressionDto, params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式</param>
    /// <param name="propertyExpressionDtos">数据传输模型属性表达式与值集合</param>
    /// <returns></returns>
    Task<int> UpdateAsync(Expression<Func<Dto, bool>> whereExpressionDto, params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos);

    /// <summary>
    /// 更新（不含表达式集合）
    /// </summary>
    /// <param name="dto">数据传输模型</param>
    /// <param name="whereExpressionDtos">数据传输模型表达式集合</param>
    /// <returns></returns>
    int UpdateWithout(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos);

    /// <summary>
    /// 更新（不含表达式集合）
    /// </summary>
    /// <param name="dto">数据传输模型</param>
    /// <param name="whereExpressionDtos">数据传输模型表达式集合</param>
    /// <returns></returns>
    Task<int> UpdateWithoutAsync(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos);

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="keyValue">主键值</param>
    /// <returns></returns>
    int Delete(string keyValue);

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="keyValue">主键值</param>
    /// <returns></returns>
    Task<int> DeleteAsync(string keyValue);

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="keyValues">主键值</param>
    /// <returns></returns>
    int Delete(List<string> keyValues);

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="keyValues">主键值</param>
    /// <returns></returns>
    Task<int> DeleteAsync(List<string> keyValues);

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="dto">数据传输模型</param>
    /// <returns></returns>
    int Delete(Dto dto);

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="dto">数据传输模型</param>
    /// <returns></returns>
    Task<int> DeleteAsync(Dto dto);

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="dtos">数据传输模型集合</param>
    /// <returns></returns>
    int Delete(List<Dto> dtos);

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="dtos">数据传输模型集合</param>
    /// <returns></returns>
    Task<int> DeleteAsync(List<Dto> dtos);

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式</param>
    /// <returns></returns>
    int Delete(Expression<Func<Dto, bool>> whereExpressionDto);

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式</param>
    /// <returns></returns>
    Task<int> DeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto);

    /// <summary>
    /// 执行删除
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式</param>
    /// <returns></returns>
    int ExecuteDelete(Expression<Func<Dto, bool>> whereExpressionDto);

    /// <summary>
    /// 执行删除
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式</param>
    /// <returns></returns>
    Task<int> ExecuteDeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto);
}
