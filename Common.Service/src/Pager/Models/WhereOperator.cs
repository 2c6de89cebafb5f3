namespace Common.Service.Pager.Models;

public enum WhereOperator
{
    Equal,              // 等于
    NotEqual,           // 不等于
    Greater,            // 大于
    GreaterEqual,       // 大于等于
    Less,               // 小于
    LessEqual,          // 小于等于
    Contains,           // 包含
    StartsWith,         // 开始于
    EndsWith,           // 结束于
    In,                 // 在...中
    NotIn,             // 不在...中
    Between             // 在...之间
}
