namespace Common.Service.Entities;

/// <summary>
/// 基础实体
/// </summary>
public class BaseEntity : IEquatable<BaseEntity>
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public BaseEntity()
    {
        Id ??= Guid.CreateVersion7().ToString();
    }

    /// <summary>
    /// 数据主键唯一标识（Guid v7 字符串）
    /// </summary>
    public virtual string? Id { get; set; }

    /// <summary>
    /// 实体比较（不参与数据库映射）
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public bool Equals(BaseEntity? other)
    {
        return other != null && StringComparer.Ordinal.Equals(Id, other.Id);
    }


    /// <summary>
    /// 重新方法：对象比较（不参与数据库映射）
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object? obj) => Equals(obj as BaseEntity);


    /// <summary>
    /// 重新方法：哈希码（不参与数据库映射）
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id ?? string.Empty);


    /// <summary>
    /// 重载 ==（不参与数据库映射）
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static bool operator ==(BaseEntity? left, BaseEntity? right) => Equals(left, right);


    /// <summary>
    /// 重载 !=（不参与数据库映射）
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static bool operator !=(BaseEntity? left, BaseEntity? right) => !Equals(left, right);

}
