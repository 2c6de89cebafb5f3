/*
 * Drive the CRUD and query surface of AuditService over the Item model: reading, full and partial
 * updates, deletes by several kinds of key, the async forms and the Add validation rule set. Seed
 * gives most tests three rows a, b and c with counts 1 to 3. It returns the DTOs, whose Id values
 * were filled in by Add and serve as keys afterwards.
 */
using Common.Service.Pager.Models;
using FluentValidation;

namespace Common.Tests.Service;

public class BaseServiceTests
{
    private static (Common.Service.Service.AuditService<ItemContext, Item, ItemDto> Service, List<ItemDto> Dtos) Seed(bool softDelete = true)
    {
        var service = ItemContext.CreateService(softDelete);
        var dtos = new List<ItemDto> { new() { Name = "a", Count = 1 }, new() { Name = "b", Count = 2 }, new() { Name = "c", Count = 3 } };
        Assert.Equal(3, service.Add(dtos));
        return (service, dtos);
    }

    /// <summary>
    /// Keeps the key of dto and sets Remark to "r", so the resulting Name, Count and Remark show
    /// which properties an update wrote.
    /// </summary>
    private static ItemDto Copy(ItemDto dto, string name, int count) => new() { Id = dto.Id, Name = name, Count = count, Remark = "r" };

    [Fact]
    public void QueriesReadWhatWasAdded()
    {
        var (service, dtos) = Seed();
        // Filters Count > 1, ordered by Name descending, with page size 1. After "d" is added, the
        // matches are b, c and d.
        var page = new Page { Where = [new Where { Field = "Count", Operator = WhereOperator.Greater, Value = "1" }], Order = [new Order { Field = "Name", Sequence = OrderSequence.DESC }], Size = 1 };

        Assert.Equal(1, service.Add(new ItemDto { Name = "d", Count = 4 }));
        Assert.Equal(4, service.Set().Count());
        Assert.Equal(["b", "c"], service.ToList(d => d.Count == 2 || d.Count == 3).Select(d => d.Name).Order());
        Assert.Equal("b", service.FirstOrDefault(dtos[1].Id!)!.Name);
        Assert.Equal("c", service.FirstOrDefault(d => d.Count == 3)!.Name);
        Assert.True(service.Any(d => d.Name == "a"));
        Assert.False(service.Any(d => d.Name == "x"));
        // ToPage counts all three matches but returns only the first page, d. GetPage on the next
        // line returns every match in order.
        Assert.Equal((3, "d"), (service.ToPage(page).TotalCount, service.ToPage(page).Data.Single().Name));
        Assert.Equal(["d", "c", "b"], service.GetPage(page).Select(d => d.Name));
    }

    [Fact]
    public void UpdateWritesWholeEntityOrOnlyTheChosenProperties()
    {
        var (service, dtos) = Seed();

        // A whole update writes a1:10:r. With Name chosen, only b's name moves, so its count 2 and
        // empty remark stay. UpdateWithout Count writes everything else, so c keeps count 3.
        Assert.Equal(1, service.Update(Copy(dtos[0], "a1", 10)));
        Assert.Equal(1, service.Update(Copy(dtos[1], "b1", 20), d => d.Name));
        Assert.Equal(1, service.UpdateWithout(Copy(dtos[2], "c1", 30), d => d.Count));
        Assert.Equal(["a1:10:r", "b1:2:", "c1:3:r"], service.Set().OrderBy(d => d.Name).Select(d => d.Name + ":" + d.Count + ":" + d.Remark));

        // Only Count is set to 7 on the two keys, not the names x and y. The next line then names
        // both rows with Count 7 "z", and the update on Count 3 touches only the c1 row.
        Assert.Equal(2, service.Update([Copy(dtos[0], "x", 5), Copy(dtos[1], "y", 6)], (d => d.Count, (object?)7)));
        Assert.Equal(2, service.Update(d => d.Count == 7, (d => d.Name, (object?)"z")));
        Assert.Equal(1, service.Update(d => d.Count == 3, d => d.Remark!));
        Assert.Equal(["c1:3:r", "z:7:", "z:7:r"], service.Set().OrderBy(d => d.Name).ThenBy(d => d.Remark).Select(d => d.Name + ":" + d.Count + ":" + d.Remark));
    }

    [Fact]
    public void DeleteByDtoKeyKeysAndPredicate()
    {
        var (service, dtos) = Seed(softDelete: false);
        service.Add([new ItemDto { Name = "d" }, new ItemDto { Name = "e" }]);

        Assert.Equal(1, service.Delete(dtos[0]));
        Assert.Equal(1, service.Delete(dtos[1].Id!));
        // The list form counts only keys that exist, while a single missing key below throws
        // ArgumentNullException.
        Assert.Equal(1, service.Delete([dtos[2].Id!, "missing"]));
        Assert.Equal(1, service.Delete(d => d.Name == "d"));
        Assert.Equal(["e"], service.Set().Select(d => d.Name));
        Assert.Equal(1, service.ExecuteDelete(d => d.Name == "e"));
        Assert.False(service.Any(d => true));
        Assert.Throws<ArgumentNullException>(() => service.Delete("missing"));
    }

    [Fact]
    public async Task AsyncFormsTakeTheirOwnPaths()
    {
        var service = ItemContext.CreateService();
        var dto = new ItemDto { Name = "a", Count = 1 };

        Assert.Equal(1, await service.AddAsync(dto));
        Assert.Equal(2, await service.AddAsync([new ItemDto { Name = "b" }, new ItemDto { Name = "c" }]));
        Assert.Equal(1, await service.UpdateAsync(Copy(dto, "a1", 2), d => d.Count));
        Assert.Equal(1, await service.UpdateWithoutAsync(Copy(dto, "a2", 3), d => d.Count));
        // Trace: a gets count 2 only, then the name a2 without the count, then b and c get count
        // 9.
        Assert.Equal(2, await service.UpdateAsync(d => d.Name != "a2", (d => d.Count, (object?)9)));
        // Under soft delete the row stays and is marked IsDelete.
        Assert.Equal(1, await service.DeleteAsync([dto.Id!]));
        Assert.True((await service.FirstOrDefaultAsync(dto.Id!))!.IsDelete);
        Assert.Equal(2, (await service.ToPageAsync(new Page { Where = [new Where { Field = "Count", Operator = WhereOperator.Equal, Value = "9" }] })).TotalCount);
        // ExecuteDeleteAsync removes b and c outright. The empty page then returns only a2, which
        // is still there as a soft-deleted row.
        Assert.Equal(2, await service.ExecuteDeleteAsync(d => d.Count == 9));
        Assert.Equal(["a2:2"], (await service.GetPageAsync(new Page())).Select(d => d.Name + ":" + d.Count));
    }

    [Fact]
    public void ValidationRuleSetStopsAddAndNothingIsSaved()
    {
        var service = ItemContext.CreateService();

        Assert.Throws<ValidationException>(() => service.Add(new ItemDto { Name = "" }));
        // One invalid DTO stops the whole batch, so the valid "ok" is not saved either.
        Assert.Throws<ValidationException>(() => service.Add([new ItemDto { Name = "ok" }, new ItemDto { Name = "" }]));
        Assert.False(service.Any(d => true));
    }
}
