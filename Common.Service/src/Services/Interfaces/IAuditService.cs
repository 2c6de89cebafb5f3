using System.Linq.Expressions;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Entities;

namespace Common.Service.Services.Interfaces;

/// <summary>
/// 审计服务接口约束
/// </summary>
/// <typeparam name="Context">数据源链接接口上下文类型</typeparam>
/// <typeparam name="Entity">数据底层实体接口类型</typeparam>
/// <typeparam name="Dto">数据传输接口模型类型</typeparam>
public interface IAuditService<Context, Entity, Dto> : IBaseService<Context, Entity, Dto> where Context : AuditContext where Entity : AuditEntity where Dto : AuditDto
{
    /// <summary>
    /// 添加或者更新
    /// </summary>
    /// <param name="keyValue">主键值</param>
    /// <param name="dto">数据传输模型</param>
    /// <returns></returns>
    int AddOrUpdate(string keyValue, Dto dto);

    /// <summary>
    /// 添加或者更新
    /// </summary>
    /// <param name="keyValue">主键值</param>
    /// <param name="dto">数据传输模型</param>
    /// <returns></returns>
    Task<int> AddOrUpdateAsync(string keyValue, Dto dto);

    /// <summary>
    /// 启用
    /// </summary>
    /// <param name="keyValue">主键值</param>
    /// <returns></returns>
    int Enable(string keyValue);

    /// <summary>
    /// 启用
    /// </summary>
    /// <param name="keyValue">主键值</param>
    /// <returns></returns>
    Task<int> EnableAsync(string keyValue);

    /// <summary>
    /// 启用
    /// </summary>
    /// <param name="keyValues">主键值集合</param>
    /// <returns></returns>
    int Enable(List<string> keyValues);

    /// <summary>
    /// 启用
    /// </summary>
    /// <param name="keyValues">主键值集合</param>
    /// <returns></returns>
    Task<int> EnableAsync(List<string> keyValues);

    /// <summary>
    /// 启用
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式</param>
    /// <returns></returns>
    int Enable(Expression<Func<Dto, bool>> whereExpressionDto);

    /// <summary>
    /// 启用
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式</param>
    /// <returns></returns>
    Task<int> EnableAsync(Expression<Func<Dto, bool>> whereExpressionDto);

    /// <summary>
    /// 禁用
    /// </summary>
    /// <param name="keyValue">主键值</param>
    /// <returns></returns>
    int Disable(string keyValue);

    /// <summary>
    /// 禁用
    /// </summary>
    /// <param name="keyValue">主键值</param>
    /// <returns></returns>
    Task<int> DisableAsync(string keyValue);

    /// <summary>
    /// 禁用
    /// </summary>
    /// <param name="keyValues">主键值集合</param>
    /// <returns></returns>
    int Disable(List<string> keyValues);

    /// <summary>
    /// 禁用
    /// </summary>
    /// <param name="keyValues">主键值集合</param>
    /// <returns></returns>
    Task<int> DisableAsync(List<string> keyValues);

    /// <summary>
    /// 禁用
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式</param>
    /// <returns></returns>
    int Disable(Expression<Func<Dto, bool>> whereExpressionDto);

    /// <summary>
    /// 禁用
    /// </summary>
    /// <param name="whereExpressionDto">数据传输模型条件表达式</param>
    /// <returns></returns>
    Task<int> DisableAsync(Expression<Func<Dto, bool>> whereExpressionDto);
}
