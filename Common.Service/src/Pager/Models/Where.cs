using System.Text.Json.Serialization;

namespace Common.Service.Pager.Models
{
    /// <summary>
    /// 筛选条件
    /// </summary>
    public class Where
    {
        /// <summary>
        /// 逻辑类型
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public WhereLogic Logic { get; set; }

        /// <summary>
        /// 筛选字段
        /// </summary>
        public required string Field { get; set; }

        /// <summary>
        /// 筛选规则
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public WhereOperator Operator { get; set; }

        /// <summary>
        /// 筛选值
        /// </summary>
        public required string Value { get; set; }
    }
}
