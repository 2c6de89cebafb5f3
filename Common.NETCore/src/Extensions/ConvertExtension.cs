/*
 * Two reflection helpers: one turns text into a typed value through the type's TypeConverter, the
 * other compiles a getter delegate for a property.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace Common.NETCore.Extensions;

/// <summary>
/// 类型转换扩展
/// </summary>
public static class ConvertExtension
{
    /// <summary>
    /// 把文本转换为指定类型（数字、布尔、时间、Guid、枚举及其可空类型）
    /// </summary>
    /// <param name="value">文本</param>
    /// <param name="type">目标类型</param>
    /// <returns>转换后的值</returns>
    public static object? ConvertTo(this string value, Type type)
    {
        // The invariant culture is used, so "2.5" parses as two and a half whatever the current
        // culture is.
        return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
    }

    /// <summary>
    /// 生成属性取值委托
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <param name="property">属性</param>
    /// <returns>取值委托</returns>
    public static Func<TEntity, object> GetValueGetter<TEntity>(this PropertyInfo property)
    {
        var parameter = Expression.Parameter(typeof(TEntity), "entity");
        var instance = Expression.Convert(parameter, property.DeclaringType!);
        // The entity is cast to the declaring type before the property is read, and the result is
        // boxed to object so that value-typed properties fit the delegate.
        var body = Expression.Convert(Expression.Property(instance, property), typeof(object));
        return Expression.Lambda<Func<TEntity, object>>(body, parameter).Compile();
    }
}
