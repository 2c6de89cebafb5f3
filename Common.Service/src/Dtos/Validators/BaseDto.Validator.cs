/*
 * Requires each DTO Id to be non-null and at most 50 characters long.
 */
using FluentValidation;

namespace Common.Service.Dtos.Validators;

/// <summary>
/// 数据传输模型
/// </summary>
public class BaseDtoValidator<T> : AbstractValidator<T> where T : BaseDto
{
    public BaseDtoValidator()
    {
        RuleFor(x => x.Id).NotNull().MaximumLength(50);
    }
}
