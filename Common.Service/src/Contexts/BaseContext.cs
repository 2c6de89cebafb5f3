using Common.EntityFramework.Services;
using Microsoft.EntityFrameworkCore;

namespace Common.Service.Contexts;

/// <summary>
/// 基础数据库上下文
/// </summary>
public class BaseContext(DbContextOptions options) : Context(options)
{
}
