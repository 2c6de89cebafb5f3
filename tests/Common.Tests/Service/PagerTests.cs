/*
 * Test the pager extensions against a fixed SQLite table of four products. ToPage and ToPageAsync
 * cover filtering, ordering and paging, and GetPage covers each where operator. MapPageExpression
 * with MapPageList covers querying entities through a DTO-side page and mapping the result back.
 * The rows have ids 1 to 4, names apple, banana, cherry and date, and counts equal to their ids.
 * Only rows 1 and 3 have prices, rows 2 and 4 are Old, MadeAt runs one month apart from January
 * 2024, and the makers are acme, bolt, bolt, acme.
 */
using AutoMapper;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Microsoft.EntityFrameworkCore;

namespace Common.Tests.Service;

public enum ProductState { New, Old }

public class Maker
{
    public string Name { get; set; } = "";
}

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Count { get; set; }
    public double? Price { get; set; }
    public ProductState State { get; set; }
    public DateTime MadeAt { get; set; }
    public Maker Maker { get; set; } = new();
}

public class ProductDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Count { get; set; }
}

public class ProductContext(DbContextOptions options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();

    /// <summary>
    /// Maker is owned, so its Name is stored in the product table and can be filtered as
    /// "Maker.Name".
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Product>().OwnsOne(p => p.Maker);

    /// <summary>An open in-memory SQLite database with four products; it lives as long as the context.</summary>
    public static ProductContext Create()
    {
        var options = new DbContextOptionsBuilder<ProductContext>().UseSqlite("Data Source=:memory:").Options;
        var context = new ProductContext(options);
        context.Database.OpenConnection();
        context.Database.EnsureCreated();
        context.Products.AddRange(
            new Product { Id = 1, Name = "apple", Count = 1, Price = 1.5, MadeAt = new DateTime(2024, 1, 1), Maker = new Maker { Name = "acme" } },
            new Product { Id = 2, Name = "banana", Count = 2, State = ProductState.Old, MadeAt = new DateTime(2024, 2, 1), Maker = new Maker { Name = "bolt" } },
            new Product { Id = 3, Name = "cherry", Count = 3, Price = 3.5, MadeAt = new DateTime(2024, 3, 1), Maker = new Maker { Name = "bolt" } },
            new Product { Id = 4, Name = "date", Count = 4, State = ProductState.Old, MadeAt = new DateTime(2024, 4, 1), Maker = new Maker { Name = "acme" } });
        context.SaveChanges();
        // Clearing the tracker makes the tests read rows back from the database rather than reuse
        // the tracked instances.
        context.ChangeTracker.Clear();
        return context;
    }
}

public class PagerTests
{
    private static Where W(string field, WhereOperator op, string value, WhereLogic logic = WhereLogic.And) =>
        new() { Field = field, Operator = op, Value = value, Logic = logic };

    [Fact]
    public void ToPageFiltersOrdersAndNormalizesPaging()
    {
        using var context = ProductContext.Create();
        var page = new Page
        {
            Where = [W("Count", WhereOperator.Greater, "1"), W("State", WhereOperator.Equal, "Old"), W("Maker.Name", WhereOperator.Equal, "acme", WhereLogic.Or)],
            Order = [new Order { Field = "Count", Sequence = OrderSequence.DESC }]
        };

        // Conditions combine from left to right. (Count > 1 AND Old) gives 2 and 4, and OR maker
        // acme adds 1, so the result is 4, 2, 1 by Count descending. Grouping as Count > 1 AND
        // (Old OR acme) would drop 1.
        var result = context.Products.ToPage(page);

        Assert.Equal([4, 2, 1], result.Data.Select(p => p.Id));
        // Without Number and Size, the result reports page 1 of size 10, so all three rows fit on
        // one page.
        Assert.Equal((1, 10, 3, 1), (result.PageNumber, result.PageSize, result.TotalCount, result.PageCount));
    }

    [Fact]
    public async Task ToPageAsyncTakesTheRequestedPage()
    {
        using var context = ProductContext.Create();
        // Ordered by Name ascending, three per page: page 2 holds only the fourth name, date, and
        // 4 rows over size 3 give 2 pages.
        var page = new Page { Order = [new Order { Field = "Name" }], Number = 2, Size = 3 };

        var result = await context.Products.ToPageAsync(page);

        Assert.Equal([4], result.Data.Select(p => p.Id));
        Assert.Equal((2, 4, 2), (result.PageNumber, result.TotalCount, result.PageCount));
        Assert.Equal(0, (await context.Products.ToPageAsync(new Page { Where = [W("Id", WhereOperator.Equal, "9")] })).TotalCount);
    }

    /// <summary>
    /// Expected ids are joined in ascending order. "In" with "1, 3" tolerates the space, and an
    /// empty "In" list matches nothing. Between includes both end dates, Greater on the nullable
    /// Price skips the null rows and 1.5, and State takes the enum name.
    /// </summary>
    [Theory]
    [InlineData("Id", WhereOperator.NotEqual, "1", "2,3,4")]
    [InlineData("Count", WhereOperator.GreaterEqual, "3", "3,4")]
    [InlineData("Count", WhereOperator.Less, "2", "1")]
    [InlineData("Count", WhereOperator.LessEqual, "2", "1,2")]
    [InlineData("Name", WhereOperator.Contains, "an", "2")]
    [InlineData("Name", WhereOperator.StartsWith, "ch", "3")]
    [InlineData("Name", WhereOperator.EndsWith, "e", "1,4")]
    [InlineData("Id", WhereOperator.In, "1, 3", "1,3")]
    [InlineData("Id", WhereOperator.NotIn, "1,3", "2,4")]
    [InlineData("Id", WhereOperator.In, "", "")]
    [InlineData("MadeAt", WhereOperator.Between, "2024-02-01,2024-03-01", "2,3")]
    [InlineData("Price", WhereOperator.Greater, "2", "3")]
    [InlineData("State", WhereOperator.In, "New", "1,3")]
    public void OperatorsSelectTheirRows(string field, WhereOperator op, string value, string expected)
    {
        using var context = ProductContext.Create();

        var ids = context.Products.GetPage(new Page { Where = [W(field, op, value)] }).Select(p => p.Id).OrderBy(id => id).ToList();

        Assert.Equal(expected, string.Join(",", ids));
    }

    [Fact]
    public void ContainsOnNonStringFieldThrows()
    {
        // The operator is rejected while the expression is built, before any database is involved.
        Assert.Throws<NotSupportedException>(() => new Page { Where = [W("Count", WhereOperator.Contains, "1")] }.GetPageExpression<Product>());
    }

    [Fact]
    public void MapPageExpressionAndMapPageList()
    {
        using var context = ProductContext.Create();
        var page = new Page { Where = [W("Count", WhereOperator.Greater, "2")], Order = [new Order { Field = "Id", Sequence = OrderSequence.DESC }] };

        // The page is written against ProductDto fields and then turned into one over Product, so
        // the query runs on entities. Count > 2 by Id descending gives date, then cherry, and
        // MapPageList carries the paging numbers over to the DTO page.
        var expression = page.GetPageExpression<ProductDto>().MapPageExpression<Product, ProductDto>();
        var entities = context.Products.ToPage(expression);
        var mapper = new MapperConfiguration(cfg => cfg.CreateMap<Product, ProductDto>()).CreateMapper();
        var dtos = mapper.MapPageList<ProductDto, Product>(entities);

        Assert.Equal(["date", "cherry"], dtos.Data.Select(d => d.Name));
        Assert.Equal((1, 10, 2), (dtos.PageNumber, dtos.PageSize, dtos.TotalCount));
    }
}
