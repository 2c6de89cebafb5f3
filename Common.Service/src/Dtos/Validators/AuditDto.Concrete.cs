namespace Common.Service.Dtos.Validators;

/// <summary>
/// 数据传输模型实现审计
/// </summary>
public class AuditValidator : AuditDtoValidator<AuditDto>;
