using System.Linq;
using System.Text;
using Common.NETCore;
using Common.Service.Pager.Models;

namespace Common.Service.Pager.Helper
{
    /// <summary>
    /// SQL 解析模式
    /// </summary>
    public static class SqlHelper
    {
        /// <summary>
        /// 数据库查询条件
        /// </summary>
        /// <param name="query">查询实体</param>
        /// <param name="wheres">筛选条件</param>
        public static string ParserWheres(string query, IEnumerable<Where> wheres)
        {
            if (!wheres.Any())
            {
                return query;
            }

            var filters = ParserWheres(wheres);
            query = $"SELECT * FROM ({query}) {filters}";

            return query;
        }

        /// <summary>
        /// 数据库查询条件
        /// </summary>
        /// <param name="wheres">筛选条件</param>
        public static string ParserWheres(IEnumerable<Where> wheres)
        {
            var filters = ParseWhereLogic(wheres);

            return $"WHERE {filters}";
        }

        /// <summary>
        /// 解析查询逻辑
        /// </summary>
        /// <param name="wheres">筛选条件</param>
        public static string ParseWhereLogic(IEnumerable<Where> wheres)
        {
            var builder = new StringBuilder();
            foreach (var @where in wheres)
            {
                var logic = where.Logic == WhereLogic.And ? " AND " : " OR ";
                var value = ParseWhereOperator(@where);
                if (builder.Length == 0)
                {
                    builder.Append(value);

                    continue;
                }

                builder.Append(logic);
                builder.Append(value);
            }

            return builder.Length == 0 ? "1=1" : builder.ToString();
        }

        /// <summary>
        /// 解析查询方式
        /// </summary>
        /// <param name="where">筛选条件</param>
        public static string ParseWhereOperator(Where @where)
        {
            Guard.NotNull(where.Field);
            Guard.NotNull(where.Value);

            return @where.Operator switch
            {
                WhereOperator.Equal => $"{@where.Field} = {@where.Value}",
                WhereOperator.NotEqual => $"{@where.Field} != {@where.Value}",
                WhereOperator.Greater => $"{@where.Field} > {@where.Value}",
                WhereOperator.GreaterEqual => $"{@where.Field} >= {@where.Value}",
                WhereOperator.Less => $"{@where.Field} < {@where.Value}",
                WhereOperator.LessEqual => $"{@where.Field} <= {@where.Value}",
                WhereOperator.Contains => $"{@where.Field} LIKE '%{EscapeLikeValue(@where.Value)}%'",
                WhereOperator.StartsWith => $"{@where.Field} LIKE '{EscapeLikeValue(@where.Value)}%'",
                WhereOperator.EndsWith => $"{@where.Field} LIKE '%{EscapeLikeValue(@where.Value)}'",
                WhereOperator.In => ParseInOperator(@where),
                WhereOperator.NotIn => ParseNotInOperator(@where),
                WhereOperator.Between => ParseBetweenOperator(@where),
                _ => throw new NotImplementedException("不支持此操作"),
            };
        }

        static string ParseInOperator(Where @where)
        {
            var values = SplitValues(@where.Value);
            if (values.Length == 0)
            {
                return "1=0";
            }

            return $"{@where.Field} IN ({string.Join(", ", values)})";
        }

        static string ParseNotInOperator(Where @where)
        {
            var values = SplitValues(@where.Value);
            if (values.Length == 0)
            {
                return "1=1";
            }

            return $"{@where.Field} NOT IN ({string.Join(", ", values)})";
        }

        static string ParseBetweenOperator(Where @where)
        {
            var values = SplitValues(@where.Value);
            if (values.Length != 2)
            {
                throw new NotImplementedException("Between 参数错误");
            }

            return $"{@where.Field} BETWEEN {values[0]} AND {values[1]}";
        }

        /// <summary>
        /// 数据库排序条件
        /// </summary>
        /// <param name="query">查询实体</param>
        /// <param name="orders">排序规则</param>
        public static string ParserOrders(string query, IEnumerable<Order> orders)
        {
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
            var sorts = string.Join(',', orders.Select(ParserOrder));

            return $"ORDER BY {sorts}";
        }

        /// <summary>
        /// 解析排序规则
        /// </summary>
        /// <param name="order">排序规则</param>
        public static string ParserOrder(Order order) => order.Sequence switch
        {
            OrderSequence.ASC => $"{order.Field} ASC",
            OrderSequence.DESC => $"{order.Field} DESC",
            _ => throw new NotImplementedException("不支持此操作"),
        };

        /// <summary>
        /// 拆分 In 与 Between 参数
        /// </summary>
        static string[] SplitValues(string value) => value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// 转义单引号防止 SQL 注入
        /// </summary>
        static string EscapeLikeValue(string value) => value.Replace("'", "''");
    }
}
