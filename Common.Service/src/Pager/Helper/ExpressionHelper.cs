/*
 * Turns filter and sort descriptions, whose field names arrive as strings, into LINQ expression
 * trees over T that an IQueryable provider such as EF Core can run. A filter list folds into one
 * Boolean body over the shared Parameter and becomes a lambda. Each filter item maps its operator
 * to a comparison, a string method call or an Enumerable.Contains call against a constant array.
 * Sort items become object-returning key selectors plus a parallel sequence of directions, which
 * ParserOrders applies as OrderBy for the first key and ThenBy for the rest. Reflection lookups
 * are resolved once and kept in static fields.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Common.NETCore.Extensions;
using Common.Service.Pager.Models;

namespace Common.Service.Pager.Helper
{
    /// <summary>
    /// 表达式解析
    /// </summary>
    public static class ExpressionHelper<T>
    {
        /// <summary>
        /// 缓存当前实体类型
        /// </summary>
        public static Type Entity { get; } = typeof(T);

        /// <summary>
        /// 缓存当前实体变量
        /// </summary>
        public static ParameterExpression Parameter { get; } = Expression.Parameter(Entity);

        /// <summary>
        /// Keyed by element type, this holds Contains&lt;TElement&gt; closed from the definition
        /// below, so MakeGenericMethod runs once per element type; because it sits inside a generic
        /// class, each T has its own cache.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, MethodInfo> EnumerableContainsMethodCache = new ConcurrentDictionary<Type, MethodInfo>();

        /// <summary>
        /// This is resolved during type initialization, so if no match is found the exception
        /// surfaces as a type initializer failure on the first use of ExpressionHelper&lt;T&gt;.
        /// </summary>
        private static readonly MethodInfo EnumerableContainsMethod = ResolveEnumerableContainsMethod();

        private static readonly MethodInfo StringContainsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) }) ?? throw new NullReferenceException("StringContainsMethod");

        private static readonly MethodInfo StringStartsWithMethod = typeof(string).GetMethod("StartsWith", new[] { typeof(string) }) ?? throw new NullReferenceException("StringStartsWithMethod");

        private static readonly MethodInfo StringEndsWithMethod = typeof(string).GetMethod("EndsWith", new[] { typeof(string) }) ?? throw new NullReferenceException("StringEndsWithMethod");

        /// <summary>
        /// 解析筛选条件
        /// </summary>
        /// <param name="query">查询实体</param>
        /// <param name="wheres">筛选条件</param>
        /// <returns></returns>
        public static IQueryable<T> ParserWheres(IQueryable<T> query, Expression<Func<T, bool>> wheres) => query.Where(wheres);

        /// <summary>
        /// 解析筛选条件
        /// </summary>
        /// <param name="wheres">筛选条件</param>
        /// <returns></returns>
        public static Expression<Func<T, bool>> ParserWheres(IEnumerable<Where> wheres)
        {
            var key = ParseWhereLogic(wheres);

            // Every lambda reuses the same static Parameter, which GetPropertyExpression also
            // roots its member chains in; a different ParameterExpression here would leave the
            // body's references unbound.
            return Expression.Lambda<Func<T, bool>>(key, [Parameter]);
        }

        /// <summary>
        /// 解析查询逻辑
        /// </summary>
        /// <param name="wheres">筛选条件</param>
        /// <returns></returns>
        public static Expression ParseWhereLogic(IEnumerable<Where> wheres)
        {
            Expression? key = null;
            // Items fold left to right and the first item's Logic is never read: A, then B with
            // Or, then C with And gives (A || B) && C.
            foreach (var @where in wheres)
            {
                var value = ParseWhereOperator(@where);
                if (key == null)
                {
                    key = value;
                    continue;
                }

                // A Logic value that is neither And nor Or keeps the accumulated expression and
                // drops this item's condition.
                key = where.Logic switch
                {
                    WhereLogic.And => Expression.AndAlso(key, value),
                    WhereLogic.Or => Expression.OrElse(key, value),
                    _ => key
                };
            }

            // No items yields the constant true, so an empty filter list keeps every row.
            return key ?? Expression.Constant(true, typeof(bool));
        }

        /// <summary>
        /// 解析查询方式
        /// </summary>
        /// <param name="where">筛选条件</param>
        /// <returns></returns>
        public static Expression ParseWhereOperator(Where @where)
        {
            // The set operators split Value on commas themselves, so they are dispatched before
            // the single-value conversion below.
            if (where.Operator == WhereOperator.In)
            {
                return ParseWhereOperatorIn(where);
            }

            if (where.Operator == WhereOperator.NotIn)
            {
                return ParseWhereOperatorNotIn(where);
            }

            if (where.Operator == WhereOperator.Between)
            {
                return ParseWhereOperatorBetween(where);
            }

            var key = GetPropertyExpression(where.Field);
            Expression value = Expression.Constant(where.Value.ConvertTo(key.Type));
            // Constant takes the runtime type of the converted value, which is int for an int?
            // member, or object when the value is null; Convert brings it to key.Type so the
            // operators below get operands of the same type.
            value = Expression.Convert(value, key.Type);

            if (where.Operator is WhereOperator.Contains or WhereOperator.StartsWith or WhereOperator.EndsWith)
            {
                // This is checked before the call is built, so a non-string member fails with a
                // message that names the operator.
                EnsureStringMember(key, where.Operator);
            }

            return where.Operator switch
            {
                WhereOperator.Equal => Expression.Equal(key, value),
                WhereOperator.NotEqual => Expression.NotEqual(key, value),
                WhereOperator.Greater => Expression.GreaterThan(key, value),
                WhereOperator.GreaterEqual => Expression.GreaterThanOrEqual(key, value),
                WhereOperator.Less => Expression.LessThan(key, value),
                WhereOperator.LessEqual => Expression.LessThanOrEqual(key, value),
                WhereOperator.Contains => Expression.Call(key, StringContainsMethod, value),
                WhereOperator.StartsWith => Expression.Call(key, StringStartsWithMethod, value),
                WhereOperator.EndsWith => Expression.Call(key, StringEndsWithMethod, value),
                _ => throw new NotImplementedException("不支持此操作")
            };
        }

        /// <summary>
        /// 解析查询方式
        /// </summary>
        /// <param name="where">筛选条件</param>
        /// <returns></returns>
        public static Expression ParseWhereOperatorIn(Where @where)
        {
            var key = GetPropertyExpression(where.Field);
            var values = SplitValues(where.Value);
            if (values.Length == 0)
            {
                // An empty value list matches nothing; NotIn negates this into true.
                return Expression.Constant(false, typeof(bool));
            }

            // "1, 2,,3" splits into three trimmed items, and each is converted and stored in an
            // array of the member's exact type, so the closed Contains<TElement> accepts it.
            var elements = Array.CreateInstance(key.Type, values.Length);
            for (var i = 0; i < values.Length; i++)
            {
                elements.SetValue(values[i].ConvertTo(key.Type), i);
            }

            var method = GetEnumerableContainsMethod(key.Type);

            // Builds Enumerable.Contains(array, x.Member), the shape EF Core translates into an
            // SQL IN list.
            return Expression.Call(method, Expression.Constant(elements), key);
        }

        /// <summary>
        /// 解析查询方式
        /// </summary>
        /// <param name="where">筛选条件</param>
        /// <returns></returns>
        public static Expression ParseWhereOperatorNotIn(Where @where) => Expression.Not(ParseWhereOperatorIn(where));

        /// <summary>
        /// 解析查询方式
        /// </summary>
        /// <param name="where">筛选条件</param>
        /// <returns></returns>
        public static Expression ParseWhereOperatorBetween(Where @where)
        {
            var key = GetPropertyExpression(where.Field);
            var values = SplitValues(where.Value);
            // Exactly two items are required; "1,,5" counts as two because empty entries are
            // removed.
            if (values.Length != 2)
            {
                throw new NotImplementedException("Between 参数错误");
            }

            Expression start = Expression.Constant(values[0].ConvertTo(key.Type));
            start = Expression.Convert(start, key.Type);
            var left = Expression.GreaterThanOrEqual(key, start);

            Expression end = Expression.Constant(values[1].ConvertTo(key.Type));
            end = Expression.Convert(end, key.Type);
            var right = Expression.LessThanOrEqual(key, end);

            // Both bounds are inclusive: "1,5" gives Member >= 1 && Member <= 5.
            return Expression.AndAlso(left, right);
        }

        /// <summary>
        /// 生成排序表达式
        /// </summary>
        /// <param name="query">查询实体</param>
        /// <param name="orderFields">排序字段</param>
        /// <param name="orderSequences">排序顺序</param>
        public static IQueryable<T> ParserOrders(IQueryable<T> query, IEnumerable<Expression<Func<T, object>>> orderFields, IEnumerable<OrderSequence> orderSequences)
        {
            // Both inputs are materialized because ParserOrderField and ParserOrderSequence return
            // deferred Select sequences, and the two are then paired by index.
            var fields = orderFields.ToList();
            if (fields.Count == 0)
            {
                return query;
            }

            var sequences = orderSequences.ToList();
            // When the lengths differ, the query is left unsorted rather than pairing keys with
            // the wrong directions.
            if (fields.Count != sequences.Count)
            {
                return query;
            }

            for (var i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                if (sequences[i] == OrderSequence.ASC)
                {
                    // After the first OrderBy the query's expression type is IOrderedQueryable<T>,
                    // so later keys chain with ThenBy; a source that already arrives ordered gets
                    // every key appended with ThenBy.
                    query = typeof(IOrderedQueryable<T>).IsAssignableFrom(query.Expression.Type) ? ((IOrderedQueryable<T>)query).ThenBy(field) : query.OrderBy(field);

                    continue;
                }

                query = typeof(IOrderedQueryable<T>).IsAssignableFrom(query.Expression.Type) ? ((IOrderedQueryable<T>)query).ThenByDescending(field) : query.OrderByDescending(field);
            }

            return query;
        }

        /// <summary>
        /// 解析排序规则
        /// </summary>
        /// <param name="order">排序规则</param>
        public static Expression<Func<T, object>> ParserOrderField(Order order)
        {
            // Boxing to object lets keys of any member type share one Func<T, object> signature.
            var key = Expression.Convert(GetPropertyExpression(order.Field), typeof(object));

            return Expression.Lambda<Func<T, object>>(key, [Parameter]);
        }

        static Expression GetPropertyExpression(string field)
        {
            // A dotted path such as "Customer.Name" becomes x.Customer.Name; Expression.Property
            // throws when a segment names no property on the preceding type.
            var segments = field.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                throw new ArgumentException("Field 不能为空", nameof(field));
            }

            Expression expression = Expression.Property(Parameter, segments[0]);
            for (var i = 1; i < segments.Length; i++)
            {
                expression = Expression.Property(expression, segments[i]);
            }

            return expression;
        }

        /// <summary>
        /// 解析排序规则
        /// </summary>
        /// <param name="orders">排序规则</param>
        public static IEnumerable<Expression<Func<T, object>>> ParserOrderField(IEnumerable<Order> orders) => orders.Select(ParserOrderField);

        /// <summary>
        /// 解析排序规则
        /// </summary>
        /// <param name="orders">排序规则</param>
        public static IEnumerable<OrderSequence> ParserOrderSequence(IEnumerable<Order> orders) => orders.Select(e => e.Sequence);

        /// <summary>
        /// 拆分 In 与 Between 参数
        /// </summary>
        static string[] SplitValues(string value) => value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// 校验字符串类型参数
        /// </summary>
        static void EnsureStringMember(Expression key, WhereOperator @operator)
        {
            if (key.Type != typeof(string))
            {
                throw new NotSupportedException($"操作 '{@operator}' 仅支持字符串参数");
            }
        }

        /// <summary>
        /// 获取集合 Contains 方法
        /// </summary>
        static MethodInfo GetEnumerableContainsMethod(Type elementType) => EnumerableContainsMethodCache.GetOrAdd(elementType,
            type => EnumerableContainsMethod.MakeGenericMethod(type));

        static MethodInfo ResolveEnumerableContainsMethod()
        {
            foreach (var method in typeof(Enumerable).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (!method.IsGenericMethodDefinition)
                {
                    continue;
                }

                // Among the generic definitions named Contains, the two-parameter one is
                // Contains<TSource>(IEnumerable<TSource>, TSource); the overload taking an
                // IEqualityComparer has three.
                if (!string.Equals(method.Name, nameof(Enumerable.Contains), StringComparison.Ordinal))
                {
                    continue;
                }

                var parameters = method.GetParameters();
                if (parameters.Length == 2)
                {
                    return method;
                }
            }

            throw new InvalidOperationException($"未找到 {nameof(Enumerable)}.{nameof(Enumerable.Contains)} 方法");
        }
    }
}
