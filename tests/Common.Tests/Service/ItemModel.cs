/*
 * Define the Item test model used by the service tests: an audited entity and DTO with Name and
 * Count, and a two-way AutoMapper profile. It also defines a validator that requires Name only
 * under the Add rule set. The AuditContext's CreateService wires a repository, mapper and
 * validator into an AuditService.
 */
using AutoMapper;
using Common.EntityFramework.Services;
using Common.NETCore.Utility;
using Common.Service.Consts;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Dtos.Validators;
using Common.Service.Entities;
using Common.Service.Entities.Types;
using Common.Service.Interceptors;
using Common.Service.Service;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Common.Tests.Service;

public class Item : AuditEntity
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
}

public class ItemDto : AuditDto
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
}

public class ItemProfile : Profile
{
    public ItemProfile() => CreateMap<Item, ItemDto>().ReverseMap();
}

public class ItemValidator : AuditDtoValidator<ItemDto>
{
    public ItemValidator() => RuleSet(BaseConst.ValidateType.Add, () => RuleFor(x => x.Name).NotEmpty());
}

public class ItemContext(DbContextOptions options) : AuditContext(options)
{
    public DbSet<Item> Items => Set<Item>();

    /// <summary>
    /// Items are configured through AuditEntityType.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.ApplyConfiguration(new AuditEntityType<Item>());

    /// <summary>A service over an open in-memory SQLite database, created as a caller creates it, with "tester" as the current user.</summary>
    public static AuditService<ItemContext, Item, ItemDto> CreateService(bool softDelete = true)
    {
        // This is static session state shared by every later save, and the tests' audit stamps
        // read this user.
        Session.Config.User(new SessionUser { Id = "tester" });
        var options = new DbContextOptionsBuilder<ItemContext>().UseSqlite("Data Source=:memory:");
        // Passing softDelete as false leaves only the audit interceptor, so deletes remove rows.
        options.AddInterceptors(softDelete ? [new AuditInterceptor(), new SoftDeleteInterceptor()] : [new AuditInterceptor()]);
        var context = new ItemContext(options.Options);
        // An in-memory SQLite database exists only while its connection is open, so the connection
        // stays open for the life of the context. EnsureCreated then builds the schema in it.
        context.Database.OpenConnection();
        context.Database.EnsureCreated();
        var mapper = new MapperConfiguration(cfg => cfg.AddProfile<ItemProfile>()).CreateMapper();
        return new AuditService<ItemContext, Item, ItemDto>(new Repository<ItemContext, Item>(context), mapper, new ItemValidator());
    }
}
