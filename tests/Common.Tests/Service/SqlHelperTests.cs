/*
 * Test SqlHelper, which turns Where and Order models into SQL text with {n} placeholders. It
 * collects the matching values in a parameter list, the form FromSqlRaw takes. Values never appear
 * in the text, while field names go in as they are and are rejected unless they are plain or
 * dotted names. The last test runs a built query on the Item table created by
 * ItemContext.CreateService.
 */
using Common.Service.Pager.Helper;
using Common.Service.Pager.Models;
using Microsoft.EntityFrameworkCore;

namespace Common.Tests.Service;

public class SqlHelperTests
{
    private static Where W(string field, WhereOperator op, string value, WhereLogic logic = WhereLogic.And) =>
        new() { Field = field, Operator = op, Value = value, Logic = logic };

    /// <summary>
    /// LIKE patterns carry their % signs inside the parameter. In and NotIn split on commas and
    /// trim. A list with no values becomes 1=0 for In, matching nothing, or 1=1 for NotIn, matching
    /// everything.
    /// </summary>
    [Theory]
    [InlineData(WhereOperator.Equal, "1", "a = {0}", "1")]
    [InlineData(WhereOperator.NotEqual, "1", "a != {0}", "1")]
    [InlineData(WhereOperator.Greater, "1", "a > {0}", "1")]
    [InlineData(WhereOperator.GreaterEqual, "1", "a >= {0}", "1")]
    [InlineData(WhereOperator.Less, "1", "a < {0}", "1")]
    [InlineData(WhereOperator.LessEqual, "1", "a <= {0}", "1")]
    [InlineData(WhereOperator.Contains, "o'k", "a LIKE {0}", "%o'k%")]
    [InlineData(WhereOperator.StartsWith, "x", "a LIKE {0}", "x%")]
    [InlineData(WhereOperator.EndsWith, "x", "a LIKE {0}", "%x")]
    [InlineData(WhereOperator.In, "1, 2", "a IN ({0}, {1})", "1|2")]
    [InlineData(WhereOperator.NotIn, "1,2", "a NOT IN ({0}, {1})", "1|2")]
    [InlineData(WhereOperator.Between, "1,5", "a BETWEEN {0} AND {1}", "1|5")]
    [InlineData(WhereOperator.In, " , ", "1=0", "")]
    [InlineData(WhereOperator.NotIn, "", "1=1", "")]
    public void EachOperatorGivesItsConditionWithItsValuesAsParameters(WhereOperator op, string value, string expected, string values)
    {
        var parameters = new List<object>();

        Assert.Equal(expected, SqlHelper.ParseWhereOperator(W("a", op, value), parameters));
        Assert.Equal(values, string.Join("|", parameters));
    }

    [Fact]
    public void WheresAndOrdersAreJoined()
    {
        var wheres = new[] { W("a", WhereOperator.Equal, "1"), W("t.b", WhereOperator.Less, "2", WhereLogic.Or) };
        var parameters = new List<object>();

        // Placeholder numbers follow the size of the shared parameter list, so the second
        // condition gets {1}, and each Where's Logic joins it to the one before.
        Assert.Equal("WHERE a = {0} OR t.b < {1}", SqlHelper.ParserWheres(wheres, parameters));
        Assert.Equal(["1", "2"], parameters);
        // No conditions give WHERE 1=1, or, with a base query, that query unchanged.
        Assert.Equal("WHERE 1=1", SqlHelper.ParserWheres([], parameters));
        Assert.Equal("t", SqlHelper.ParserWheres("t", [], parameters));
        Assert.Equal("ORDER BY a ASC,b DESC", SqlHelper.ParserOrders([new Order { Field = "a" }, new Order { Field = "b", Sequence = OrderSequence.DESC }]));
    }

    [Fact]
    public void BetweenWithWrongCountAndFieldsThatAreNoNamesThrow()
    {
        // Between takes exactly two values.
        Assert.Throws<NotImplementedException>(() => SqlHelper.ParseWhereOperator(W("a", WhereOperator.Between, "1,2,3"), []));
        // A field with a space, or an order field with a comma, is refused.
        Assert.Throws<ArgumentException>(() => SqlHelper.ParseWhereOperator(W("a b", WhereOperator.Equal, "1"), []));
        Assert.Throws<ArgumentException>(() => SqlHelper.ParserOrder(new Order { Field = "a, b" }));
    }

    [Fact]
    public void BuiltQueryRunsThroughFromSqlRaw()
    {
        var service = ItemContext.CreateService();
        service.Add([new ItemDto { Name = "x1", Count = 1 }, new ItemDto { Name = "it's", Count = 2 }, new ItemDto { Name = "x3", Count = 3 }, new ItemDto { Name = "y", Count = 4 }]);
        var parameters = new List<object>();

        // Read left to right: Count in 2,3 AND Name starting with x selects x3, and OR Name equal
        // to it's adds that row. Ordering by Count descending gives x3, then it's. The apostrophe
        // travels as a parameter, so it needs no escaping.
        var sql = SqlHelper.ParserWheres("SELECT * FROM Items", [W("Count", WhereOperator.In, "2, 3"), W("Name", WhereOperator.StartsWith, "x"), W("Name", WhereOperator.Equal, "it's", WhereLogic.Or)], parameters);
        sql = SqlHelper.ParserOrders(sql, [new Order { Field = "Count", Sequence = OrderSequence.DESC }]);
        var names = service.Repository.DbContext.Set<Item>().FromSqlRaw(sql, parameters.ToArray()).Select(i => i.Name).ToList();

        Assert.Equal(["x3", "it's"], names);
    }
}
