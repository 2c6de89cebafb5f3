using System.Linq.Expressions;

namespace Common.Service.Pager.Models
{
    /// <summary>
    /// 分页表达式
    /// </summary>
    /// <typeparam name="T">分页实体</typeparam>
    public class PageExpression<T>
    {
        /// <summary>
        /// 全文检索
        /// </summary>
        public string? Search { get; set; }

        /// <summary>
        /// 筛选条件
        /// </summary>
        public Expression<Func<T, bool>>? Where { get; set; }

        /// <summary>
        /// 排序字段
        /// </summary>
        public IEnumerable<Expression<Func<T, object>>>? OrderFields { get; set; }

        /// <summary>
        /// 排序顺序
        /// </summary>
        public IEnumerable<OrderSequence>? OrderSequences { get; set; }

        /// <summary>
        /// 页码
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// 页大小
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// 忽略的分页计算相关属性
        /// </summary>
        public int Count { get; set; }
    }
}
