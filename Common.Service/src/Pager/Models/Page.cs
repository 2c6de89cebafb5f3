namespace Common.Service.Pager.Models
{
    /// <summary>
    /// 分页搜索
    /// </summary>
    public class Page
    {
        /// <summary>
        /// 全文检索
        /// </summary>
        public string? Search { get; set; }

        /// <summary>
        /// 筛选条件
        /// </summary>
        public List<Where> Where { get; set; } = new List<Where>();

        /// <summary>
        /// 排序条件
        /// </summary>
        public List<Order> Order { get; set; } = new List<Order>();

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
