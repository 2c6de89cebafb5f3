using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Common.NETCore;

/// <summary>
/// 参数守卫
/// </summary>
public static class Guard
{
    /// <summary>
    /// 校验参数不为空
    /// </summary>
    /// <typeparam name="T">参数类型</typeparam>
    /// <param name="value">参数值</param>
    /// <param name="name">参数名称</param>
    /// <returns>参数值</returns>
    /// <exception cref="ArgumentNullException">参数为空时抛出</exception>
    public static T NotNull<T>([NotNull] T? value, [CallerArgumentExpression(nameof(value))] string? name = null) where T : class
    {
        return value ?? throw new ArgumentNullException(name);
    }
}
