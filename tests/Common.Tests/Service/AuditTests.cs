/*
 * Check the audit behaviour of the AuditService built by ItemContext.CreateService. The tests
 * cover add-or-update by key, enabling and disabling by key, key list or predicate, and the stamps
 * written by AuditInterceptor. They also cover recovery after a failed save, soft versus hard
 * delete, and the save hooks of Context. Each test gets its own in-memory SQLite database, while
 * the current user comes from the static Session.Config, which CreateService sets to "tester".
 */
using Common.EntityFramework.Services;
using Common.NETCore.Utility;
using Microsoft.EntityFrameworkCore;

namespace Common.Tests.Service;

public class AuditTests
{
    [Fact]
    public void AddOrUpdateAddsWithoutKeyAndUpdatesWithKey()
    {
        var service = ItemContext.CreateService();
        var dto = new ItemDto { Name = "a" };

        // An empty key means add. The add writes the generated key back into dto, and the next
        // line uses it to update that same row, leaving one row named "b".
        Assert.Equal(1, service.AddOrUpdate("", dto));
        Assert.Equal(1, service.AddOrUpdate(dto.Id!, new ItemDto { Name = "b" }));
        Assert.Equal(["b"], service.Set().Select(d => d.Name));
    }

    [Fact]
    public async Task EnableAndDisableByKeyKeysAndPredicate()
    {
        var service = ItemContext.CreateService();
        var dtos = new List<ItemDto> { new() { Name = "a" }, new() { Name = "b" }, new() { Name = "c" } };
        service.Add(dtos);
        // Encodes IsEnable per row in name order a, b, c; "110" means a and b are enabled and c is
        // disabled.
        string Enabled() => string.Concat(service.Set().OrderBy(d => d.Name).Select(d => d.IsEnable ? "1" : "0"));

        Assert.Equal(1, service.Disable(dtos[0].Id!));
        Assert.Equal(2, service.Disable([dtos[1].Id!, dtos[2].Id!]));
        Assert.Equal("000", Enabled());
        Assert.Equal(1, service.Enable(d => d.Name == "b"));
        Assert.Equal(2, service.Enable([dtos[0].Id!, dtos[2].Id!]));
        Assert.Equal(1, service.Disable(d => d.Name == "c"));
        // Trace: all three are disabled, then b is enabled, then a and c, then c is disabled
        // again.
        Assert.Equal("110", Enabled());
        // Trace from "110": enabling c gives "111", disabling a and b gives "001", and disabling c
        // gives "000".
        Assert.Equal(1, await service.EnableAsync(dtos[2].Id!));
        Assert.Equal(2, await service.DisableAsync([dtos[0].Id!, dtos[1].Id!]));
        Assert.Equal(1, await service.DisableAsync(d => d.Name == "c"));
        Assert.Equal("000", Enabled());
    }

    [Fact]
    public void InterceptorStampsAddAndMovesOnlyUpdateFieldsOnUpdate()
    {
        var service = ItemContext.CreateService();
        // CreateAt and CreateBy set by the caller are expected to be replaced by the add time and
        // the session user.
        var dto = new ItemDto { Name = "a", CreateAt = new DateTime(2000, 1, 1), CreateBy = "someone" };
        var before = DateTime.Now;
        service.Add(dto);
        var added = service.FirstOrDefault(dto.Id!)!;

        Assert.Equal(("tester", "tester"), (added.CreateBy, added.UpdateBy));
        Assert.True(added.CreateAt >= before && added.UpdateAt == added.CreateAt);

        // Switching the session user shows which stamps an update moves. The update below sends
        // old dates and a different creator, yet only UpdateBy and UpdateAt change.
        Session.Config.User(new SessionUser { Id = "editor" });
        service.Update(new ItemDto { Id = dto.Id, Name = "b", CreateAt = new DateTime(2000, 1, 1), CreateBy = "x", UpdateAt = new DateTime(2000, 1, 1) });
        var updated = service.FirstOrDefault(dto.Id!)!;

        Assert.Equal((added.CreateAt, "tester", "editor"), (updated.CreateAt, updated.CreateBy, updated.UpdateBy));
        Assert.True(updated.UpdateAt >= added.UpdateAt);
    }

    [Fact]
    public void FailedSaveWritesRemarkAndClearsTracker()
    {
        var service = ItemContext.CreateService();
        var first = new Item { Name = "a" };
        var other = new Item { Name = "c" };
        service.Repository.Add(first);
        service.Repository.Add(other);
        var duplicate = new Item { Id = first.Id, Name = "dup" };
        // Clearing the tracker lets the duplicate carrying first's key be tracked, so the key
        // clash reaches SQLite as a DbUpdateException instead of failing in the tracker. After
        // this, read is the only tracked entity.
        service.Repository.DbContext.ChangeTracker.Clear();
        var read = service.Repository.DbContext.Set<Item>().Single(i => i.Id == other.Id);

        // After the failed save, the exception text lands in the failing entity's Remark and the
        // other tracked entity is left as it was. The tracker is also emptied, so the repository
        // can save again.
        var error = Assert.Throws<DbUpdateException>(() => service.Repository.Add(duplicate));
        Assert.Equal(error.Message, duplicate.Remark);
        Assert.Null(read.Remark);
        Assert.Empty(service.Repository.DbContext.ChangeTracker.Entries());
        Assert.Equal(1, service.Repository.Add(new Item { Name = "b" }));
    }

    [Fact]
    public void SoftDeleteKeepsTheRowOnlyWithItsInterceptor()
    {
        var soft = ItemContext.CreateService();
        var hard = ItemContext.CreateService(softDelete: false);
        var dto = new ItemDto { Name = "a" };
        soft.Add(dto);
        // The same dto goes into two separate databases, and its key was set by the first Add.
        hard.Add(dto);

        Assert.Equal(1, soft.Delete(dto));
        Assert.Equal(1, hard.Delete(dto));
        // With the soft-delete interceptor the row stays, marked IsDelete, and FirstOrDefault
        // still finds it.
        Assert.True(soft.FirstOrDefault(dto.Id!)!.IsDelete);
        Assert.Null(hard.FirstOrDefault(dto.Id!));
    }

    private class HookContext(DbContextOptions options) : Context(options)
    {
        public List<string> Calls { get; } = [];

        protected override void BeforeSaveChanges() => Calls.Add("before");

        protected override void AfterSaveChanges() => Calls.Add("after");
    }

    [Fact]
    public async Task ContextHooksRunAroundSaveChanges()
    {
        // The connection is never opened, yet saves with no changes still run both hooks. They run
        // before-then-after for both the sync and the async form.
        using var context = new HookContext(new DbContextOptionsBuilder().UseSqlite("Data Source=:memory:").Options);

        context.SaveChanges();
        await context.SaveChangesAsync();

        Assert.Equal(["before", "after", "before", "after"], context.Calls);
    }
}
