/*
 * Checks the key and property helpers of Build against a ProductContext model whose Product key is
 * the single Id property.
 */
using Common.EntityFramework.Utility;
using Common.Tests.Service;

namespace Common.Tests.EntityFramework;

public class BuildTests
{
    [Fact]
    public void KeyHelpersReadTheModelKey()
    {
        using var context = ProductContext.Create();

        var key = Build.GetPrimaryKey<Product>(context);
        var getters = Build.GetKeyValueGetters<Product>(key);
        var product = new Product { Id = 7 };

        Assert.Equal(["Id"], key.Properties.Select(p => p.Name));
        Assert.Equal([7], Build.GetEntityKeyValues(getters, product));
        Assert.True(Build.KeysMatch(getters, product, [7]));
        Assert.False(Build.KeysMatch(getters, product, [8]));
        // A type that is not in the model has no primary key to read, and
        // InvalidOperationException is expected.
        Assert.Throws<InvalidOperationException>(() => Build.GetPrimaryKey<BuildTests>(context));
    }

    [Fact]
    public void PropertyStatesAndValuesAreApplied()
    {
        using var context = ProductContext.Create();
        var entry = context.Attach(new Product { Id = 1, Name = "apple" });

        Build.ApplyPropertyStates(entry, ["Name"]);
        Build.ApplyPropertyValues(entry, [("Count", (object?)9)]);
        Build.ApplyPropertyValues(entry, [((Product p) => p.Price, (object?)2.5)]);

        Assert.Equal((9, 2.5), (entry.Entity.Count, entry.Entity.Price));
        Assert.True(entry.Property(p => p.Count).IsModified);
        // Count was set through ApplyPropertyValues and reads as modified; MadeAt was never named
        // and stays unmodified.
        Assert.False(entry.Property(p => p.MadeAt).IsModified);
        // A string, or null, for the int Count is rejected with ArgumentException rather than
        // written.
        Assert.Throws<ArgumentException>(() => Build.ApplyPropertyValues(entry, [("Count", (object?)"x")]));
        Assert.Throws<ArgumentException>(() => Build.ApplyPropertyValues(entry, [("Count", (object?)null)]));
    }
}
