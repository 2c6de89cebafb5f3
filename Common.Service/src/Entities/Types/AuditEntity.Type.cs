using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Common.Service.Entities.Types;

/// <summary>
/// 审计实体类型
/// </summary>
public class AuditEntityType<T> : BaseEntityType<T> where T : AuditEntity
{
}
