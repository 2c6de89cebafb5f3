namespace Common.Service.Consts;

/// <summary>
/// 基础常量结构体。
/// </summary>
public struct BaseConst
{
    /// <summary>
    /// 验证类型常量结构体。
    /// </summary>
    public struct ValidateType
    {
        /// <summary>
        /// 添加常量
        /// </summary>
        public const string Add = "Add";

        /// <summary>
        /// 更新常量
        /// </summary>
        public const string Update = "Update";

        /// <summary>
        /// 删除常量
        /// </summary>
        public const string Delete = "Delete";
    }
}
