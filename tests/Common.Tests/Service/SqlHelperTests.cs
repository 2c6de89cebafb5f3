using Common.Service.Pager.Helper;
using Common.Service.Pager.Models;
using Microsoft.Data.Sqlite;

namespace Common.Tests.Service;

public class SqlHelperTests
{
    private static Where W(string field, WhereOperator op, string value, WhereLogic logic = WhereLogic.And) =>
        new() { Field = field, Operator = op, Value = value, Logic = logic };

    [Theory]
    [InlineData(WhereOperator.Equal, "1", "a = 1")]
    [InlineData(WhereOperator.NotEqual, "1", "a != 1")]
    [InlineData(WhereOperator.Greater, "1", "a > 1")]
    [InlineData(WhereOperator.GreaterEqual, "1", "a >= 1")]
    [InlineData(WhereOperator.Less, "1", "a < 1")]
    [InlineData(WhereOperator.LessEqual, "1", "a <= 1")]
    [InlineData(WhereOperator.Contains, "o'k", "a LIKE '%o''k%'")]
    [InlineData(WhereOperator.StartsWith, "x", "a LIKE 'x%'")]
    [InlineData(WhereOperator.EndsWith, "x", "a LIKE '%x'")]
    [InlineData(WhereOperator.In, "1, 2", "a IN (1, 2)")]
    [InlineData(WhereOperator.NotIn, "1,2", "a NOT IN (1, 2)")]
    [InlineData(WhereOperator.Between, "1,5", "a BETWEEN 1 AND 5")]
    [InlineData(WhereOperator.In, " , ", "1=0")]
    [InlineData(WhereOperator.NotIn, "", "1=1")]
    public void EachOperatorGivesItsCondition(WhereOperator op, string value, string expected)
    {
        Assert.Equal(expected, SqlHelper.ParseWhereOperator(W("a", op, value)));
    }

    [Fact]
    public void WheresAndOrdersAreJoined()
    {
        var wheres = new[] { W("a", WhereOperator.Equal, "1"), W("b", WhereOperator.Less, "2", WhereLogic.Or) };

        Assert.Equal("WHERE a = 1 OR b < 2", SqlHelper.ParserWheres(wheres));
        Assert.Equal("WHERE 1=1", SqlHelper.ParserWheres([]));
        Assert.Equal("t", SqlHelper.ParserWheres("t", []));
        Assert.Equal("ORDER BY a ASC,b DESC", SqlHelper.ParserOrders([new Order { Field = "a" }, new Order { Field = "b", Sequence = OrderSequence.DESC }]));
    }

    [Fact]
    public void BetweenWithWrongCountThrows()
    {
        Assert.Throws<NotImplementedException>(() => SqlHelper.ParseWhereOperator(W("a", WhereOperator.Between, "1,2,3")));
    }

    [Fact]
    public void BuiltQueryRunsOnSqlite()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using (var create = connection.CreateCommand())
        {
            create.CommandText = "CREATE TABLE t (a INTEGER, b TEXT); INSERT INTO t VALUES (1, 'x1'), (2, 'y2'), (3, 'x3');";
            create.ExecuteNonQuery();
        }

        var sql = SqlHelper.ParserWheres("SELECT a, b FROM t", [W("b", WhereOperator.StartsWith, "x"), W("a", WhereOperator.In, "2", WhereLogic.Or)]);
        sql = SqlHelper.ParserOrders(sql, [new Order { Field = "a", Sequence = OrderSequence.DESC }]);
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var found = new List<long>();
        while (reader.Read())
        {
            found.Add(reader.GetInt64(0));
        }

        Assert.Equal([3, 2, 1], found);
    }
}
