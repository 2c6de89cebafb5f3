/*
 * Retargets a lambda written against one type onto another type with same-named members, for
 * example turning a predicate over a DTO into one over its entity. Map builds fresh parameters of
 * the target types and lets RebindVisitor swap them in and look each member access up again by
 * name. MapList applies Map to each item.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace Common.NETCore.Helpers;

/// <summary>
/// 表达式映射：把一个类型上的 Lambda 改写为另一类型上的同名成员访问
/// </summary>
public static class MapperHelper
{
    /// <summary>
    /// 映射 Lambda 表达式
    /// </summary>
    /// <typeparam name="T">目标表达式类型，如 Expression&lt;Func&lt;Entity, bool&gt;&gt;</typeparam>
    /// <param name="source">源表达式</param>
    /// <returns>目标表达式；源为空时返回空</returns>
    [return: NotNullIfNotNull(nameof(source))]
    public static T? Map<T>(this LambdaExpression? source) where T : LambdaExpression
    {
        if (source == null)
        {
            return null;
        }

        // For T = Expression<Func<Entity, bool>> this yields [Entity, bool]; parameter i takes
        // types[i], so the trailing return type is never used as a parameter type.
        var types = typeof(T).GetGenericArguments()[0].GetGenericArguments();
        var parameters = source.Parameters.Select((p, i) => Expression.Parameter(types[i], p.Name)).ToArray();
        var body = new RebindVisitor(source.Parameters, parameters).Visit(source.Body);
        return (T)Expression.Lambda(typeof(T).GetGenericArguments()[0], body, parameters);
    }

    /// <summary>
    /// 映射 Lambda 表达式集合
    /// </summary>
    /// <typeparam name="T">目标表达式类型</typeparam>
    /// <param name="source">源表达式集合</param>
    /// <returns>目标表达式集合；源为空时返回空</returns>
    [return: NotNullIfNotNull(nameof(source))]
    public static List<T>? MapList<T>(this IEnumerable<LambdaExpression>? source) where T : LambdaExpression
    {
        return source?.Select(e => e.Map<T>()).ToList();
    }

    private sealed class RebindVisitor(IReadOnlyList<ParameterExpression> from, IReadOnlyList<ParameterExpression> to) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node)
        {
            for (var i = 0; i < from.Count; i++)
            {
                if (from[i] == node)
                {
                    return to[i];
                }
            }

            return node;
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            var expression = Visit(node.Expression);
            // A member is looked up again only when its target changed type, so dto =>
            // dto.Priority becomes entity => entity.Priority; a name that is missing on the new
            // type makes PropertyOrField throw.
            if (expression != null && expression.Type != node.Expression!.Type)
            {
                return Expression.PropertyOrField(expression, node.Member.Name);
            }

            return node.Update(expression);
        }
    }
}
