using System.Text.Json.Serialization;

namespace Common.Service.Pager.Models
{
    /// <summary>
    /// 排序规则
    /// </summary>
    public class Order
    {
        /// <summary>
        /// 排序字段
        /// </summary>
        public required string Field { get; set; }

        /// <summary>
        /// 排序顺序
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public OrderSequence Sequence { get; set; }
    }
}
