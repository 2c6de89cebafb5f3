/*
 * EF Core mapping shared by entity configurations: Id is the primary key, stored in a required
 * varchar(50) column named id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Common.Service.Entities.Types;

/// <summary>
/// 基础实体类型
/// </summary>
public class BaseEntityType<T> : IEntityTypeConfiguration<T> where T : BaseEntity
{
    public virtual void Configure(EntityTypeBuilder<T> builder)
    {
        builder.HasKey(p => p.Id);
        builder.Property(p => p.Id).HasColumnName("id").HasColumnType("varchar(50)").IsRequired();
    }
}
