namespace Common.Service.Models;

/// <summary>
/// 基础模型。
/// </summary>
public class BaseModel : IEquatable<BaseModel>
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public BaseModel()
    {
        Id ??= Guid.CreateVersion7().ToString();
    }

    /// <summary>
    /// 数据主键唯一标识（Guid v7 字符串）
    /// </summary>
    public virtual string? Id { get; set; }


    /// <summary>
    /// 模型比较（不参与序列化）
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public bool Equals(BaseModel? other)
    {
        return other != null && StringComparer.Ordinal.Equals(Id, other.Id);
    }


    /// <summary>
    /// 重新方法：对象比较（不参与序列化）
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object? obj) => Equals(obj as BaseModel);


    /// <summary>
    /// 重新方法：哈希码（不参与序列化）
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id ?? string.Empty);


    /// <summary>
    /// 重载 ==（不参与序列化）
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static bool operator ==(BaseModel? left, BaseModel? right) => Equals(left, right);


    /// <summary>
    /// 重载 !=（不参与序列化）
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static bool operator !=(BaseModel? left, BaseModel? right) => !Equals(left, right);
}
