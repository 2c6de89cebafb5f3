/*
 * Check the base validators and the identity rules of the base entity, DTO and model types.
 */
using Common.Service.Dtos;
using Common.Service.Dtos.Validators;
using Common.Service.Entities;
using Common.Service.Models;

namespace Common.Tests.Service;

public class ValidatorAndEqualityTests
{
    [Fact]
    public void ValidatorsRejectLongIdAndPassGoodDto()
    {
        // Default DTOs pass, while an Id of 51 characters fails and so does a null Id.
        Assert.True(new BaseValidator().Validate(new BaseDto()).IsValid);
        Assert.True(new AuditValidator().Validate(new AuditDto()).IsValid);
        Assert.False(new BaseValidator().Validate(new BaseDto { Id = new string('a', 51) }).IsValid);
        Assert.False(new AuditValidator().Validate(new AuditDto { Id = new string('a', 51) }).IsValid);
        Assert.False(new BaseValidator().Validate(new BaseDto { Id = null }).IsValid);
    }

    [Fact]
    public void EntitiesDtosAndModelsCompareById()
    {
        // Equality goes by Id across derived types, so a BaseEntity and an AuditEntity with Id "1"
        // compare equal, and models with the same Id share a hash code. Two default-constructed
        // entities are not equal, and Equals(null) is false.
        Assert.True(new BaseEntity { Id = "1" } == new AuditEntity { Id = "1" });
        Assert.NotEqual(new BaseEntity(), new BaseEntity());
        Assert.True(new BaseDto { Id = "1" }.Equals((object)new AuditDto { Id = "1" }));
        Assert.True(new BaseDto { Id = "1" } != new BaseDto { Id = "2" });
        Assert.Equal(new BaseModel { Id = "1" }.GetHashCode(), new AuditModel { Id = "1" }.GetHashCode());
        Assert.False(new BaseModel { Id = "1" }.Equals(null));
    }
}
