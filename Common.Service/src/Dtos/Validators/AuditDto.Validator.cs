/*
 * FluentValidation rules for audit DTOs, layered on the Id checks inherited from the base DTO
 * validator.
 */
using FluentValidation;

namespace Common.Service.Dtos.Validators;

/// <summary>
/// 数据传输模型实现审计
/// </summary>
public class AuditDtoValidator<T> : BaseDtoValidator<T> where T : AuditDto
{
    public AuditDtoValidator()
    {
        RuleFor(x => x.IsEnable).NotNull();

        RuleFor(x => x.IsDelete).NotNull();

        RuleFor(x => x.CreateAt).NotNull();

        RuleFor(x => x.UpdateAt).NotNull();
    }
}
