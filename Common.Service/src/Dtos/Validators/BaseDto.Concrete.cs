namespace Common.Service.Dtos.Validators;

/// <summary>
/// 数据传输模型
/// </summary>
public class BaseValidator : BaseDtoValidator<BaseDto>;
