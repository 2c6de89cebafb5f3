/*
 * Builds SQL text for filtering and sorting by wrapping an existing query in an outer SELECT.
 * Filter values never enter the text: each is appended to the caller's parameters list and
 * replaced by a {n} placeholder, where n is its index in that list, so the same list must follow
 * the query through every call. Field names are written into the text directly, after passing an
 * identifier-only pattern check that every filter and every sort item goes through.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common.NETCore;
using Common.Service.Pager.Models;

namespace Common.Service.Pager.Helper
{
    /// <summary>
    /// SQL 解析模式
    /// 筛选值以 {n} 占位并按序放入 parameters（可交给 FromSqlRaw 等执行），字段名只接受标识符
    /// </summary>
    public static class SqlHelper
    {
        /// <summary>
        /// 数据库查询条件
        /// </summary>
        /// <param name="query">查询实体</param>
        /// <param name="wheres">筛选条件</param>
        /// <param name="parameters">参数值</param>
        public static string ParserWheres(string query, IEnumerable<Where> wheres, List<object> parameters)
        {
            // With no filters the query is returned untouched, so no wrapper and no WHERE are
            // added.
            if (!wheres.Any())
            {
                return query;
            }

            var filters = ParserWheres(wheres, parameters);
            // Example: query "SELECT * FROM T" with Age Equal 18 and an empty list gives "SELECT *
            // FROM (SELECT * FROM T) WHERE Age = {0}" and parameters ["18"].
            query = $"SELECT * FROM ({query}) {filters}";

            return query;
        }

        /// <summary>
        /// 数据库查询条件
        /// </summary>
        /// <param name="wheres">筛选条件</param>
        /// <param name="parameters">参数值</param>
        public static string ParserWheres(IEnumerable<Where> wheres, List<object> parameters)
        {
            var filters = ParseWhereLogic(wheres, parameters);

            return $"WHERE {filters}";
        }

        /// <summary>
        /// 解析查询逻辑
        /// </summary>
        /// <param name="wheres">筛选条件</param>
        /// <param name="parameters">参数值</param>
        public static string ParseWhereLogic(IEnumerable<Where> wheres, List<object> parameters)
        {
            var builder = new StringBuilder();
            foreach (var @where in wheres)
            {
                // The first item's Logic is ignored, and any value other than And joins with OR.
                var logic = where.Logic == WhereLogic.And ? " AND " : " OR ";
                var value = ParseWhereOperator(@where, parameters);
                if (builder.Length == 0)
                {
                    builder.Append(value);

                    continue;
                }

                builder.Append(logic);
                // Conditions are joined without parentheses, so the database's precedence of AND
                // over OR decides how mixed lists are grouped.
                builder.Append(value);
            }

            // An empty list renders 1=1, which keeps every row.
            return builder.Length == 0 ? "1=1" : builder.ToString();
        }

        /// <summary>
        /// 解析查询方式
        /// </summary>
        /// <param name="where">筛选条件</param>
        /// <param name="parameters">参数值</param>
        public static string ParseWhereOperator(Where @where, List<object> parameters)
        {
            Guard.NotNull(where.Field);
            Guard.NotNull(where.Value);
            // The check runs before the switch, so In, NotIn and Between fields are validated too.
            CheckField(@where.Field);

            // The LIKE arms add the % wildcards to the parameter value, not to the SQL text; any %
            // or _ already inside Value keeps its LIKE meaning.
            return @where.Operator switch
            {
                WhereOperator.Equal => $"{@where.Field} = {AddParameter(parameters, @where.Value)}",
                WhereOperator.NotEqual => $"{@where.Field} != {AddParameter(parameters, @where.Value)}",
                WhereOperator.Greater => $"{@where.Field} > {AddParameter(parameters, @where.Value)}",
                WhereOperator.GreaterEqual => $"{@where.Field} >= {AddParameter(parameters, @where.Value)}",
                WhereOperator.Less => $"{@where.Field} < {AddParameter(parameters, @where.Value)}",
                WhereOperator.LessEqual => $"{@where.Field} <= {AddParameter(parameters, @where.Value)}",
                WhereOperator.Contains => $"{@where.Field} LIKE {AddParameter(parameters, $"%{@where.Value}%")}",
                WhereOperator.StartsWith => $"{@where.Field} LIKE {AddParameter(parameters, $"{@where.Value}%")}",
                WhereOperator.EndsWith => $"{@where.Field} LIKE {AddParameter(parameters, $"%{@where.Value}")}",
                WhereOperator.In => ParseInOperator(@where, parameters),
                WhereOperator.NotIn => ParseNotInOperator(@where, parameters),
                WhereOperator.Between => ParseBetweenOperator(@where, parameters),
                _ => throw new NotImplementedException("不支持此操作"),
            };
        }

        static string ParseInOperator(Where @where, List<object> parameters)
        {
            var values = SplitValues(@where.Value);
            if (values.Length == 0)
            {
                // No values yields 1=0, so an empty IN matches nothing; the NotIn counterpart
                // below yields 1=1.
                return "1=0";
            }

            // With a list that starts empty, "1, 2,3" adds three parameters and renders "Field IN
            // ({0}, {1}, {2})".
            return $"{@where.Field} IN ({string.Join(", ", values.Select(value => AddParameter(parameters, value)))})";
        }

        static string ParseNotInOperator(Where @where, List<object> parameters)
        {
            var values = SplitValues(@where.Value);
            if (values.Length == 0)
            {
                return "1=1";
            }

            return $"{@where.Field} NOT IN ({string.Join(", ", values.Select(value => AddParameter(parameters, value)))})";
        }

        static string ParseBetweenOperator(Where @where, List<object> parameters)
        {
            var values = SplitValues(@where.Value);
            if (values.Length != 2)
            {
                throw new NotImplementedException("Between 参数错误");
            }

            // Both bounds go into parameters in order, lower bound first; SQL BETWEEN includes
            // both ends.
            return $"{@where.Field} BETWEEN {AddParameter(parameters, values[0])} AND {AddParameter(parameters, values[1])}";
        }

        /// <summary>
        /// 数据库排序条件
        /// </summary>
        /// <param name="query">查询实体</param>
        /// <param name="orders">排序规则</param>
        public static string ParserOrders(string query, IEnumerable<Order> orders)
        {
            // With no sort items the query is left unwrapped.
            if (!orders.Any())
            {
                return query;
            }

            var sort = ParserOrders(orders);
            query = $"SELECT * FROM ({query}) {sort}";

            return query;
        }

        /// <summary>
        /// 数据库排序条件
        /// </summary>
        /// <param name="orders">排序规则</param>
        public static string ParserOrders(IEnumerable<Order> orders)
        {
            // Items join with a bare comma, e.g. "Name ASC,Id DESC"; each field passes CheckField
            // inside ParserOrder.
            var sorts = string.Join(',', orders.Select(ParserOrder));

            return $"ORDER BY {sorts}";
        }

        /// <summary>
        /// 解析排序规则
        /// </summary>
        /// <param name="order">排序规则</param>
        public static string ParserOrder(Order order) => order.Sequence switch
        {
            OrderSequence.ASC => $"{CheckField(order.Field)} ASC",
            OrderSequence.DESC => $"{CheckField(order.Field)} DESC",
            _ => throw new NotImplementedException("不支持此操作"),
        };

        /// <summary>
        /// 拆分 In 与 Between 参数
        /// </summary>
        static string[] SplitValues(string value) => value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// 加入参数值，返回其 {n} 占位
        /// </summary>
        static string AddParameter(List<object> parameters, string value)
        {
            // Every value is stored as the string it arrived as.
            parameters.Add(value);

            // Doubled braces emit literal braces, so with three values already in the list this
            // adds the fourth and returns "{3}".
            return $"{{{parameters.Count - 1}}}";
        }

        /// <summary>
        /// 字段名只接受标识符（可带表名前缀），防止 SQL 注入
        /// </summary>
        static string CheckField(string field) => Regex.IsMatch(field, @"^\w+(\.\w+)*$") ? field : throw new ArgumentException($"字段名无效: {field}", nameof(field));
    }
}
