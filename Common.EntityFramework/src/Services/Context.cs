/*
 * A DbContext base class that wraps both SaveChanges and SaveChangesAsync in overridable before
 * and after hooks. By default the async hooks call the sync ones, so a subclass that overrides
 * only the sync hooks gets them on both save paths. Both constructors are protected, so the class
 * is only used through a subclass.
 */
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;

namespace Common.EntityFramework.Services;

public class Context : DbContext
{
    protected Context()
    {
    }

    protected Context(DbContextOptions dbContextOptions) : base(dbContextOptions)
    {
    }

    protected virtual void BeforeSaveChanges()
    {
    }

    protected virtual void AfterSaveChanges()
    {
    }

    protected virtual Task BeforeSaveChangesAsync(CancellationToken cancellationToken = default)
    {
        BeforeSaveChanges();
        return Task.CompletedTask;
    }

    protected virtual Task AfterSaveChangesAsync(CancellationToken cancellationToken = default)
    {
        AfterSaveChanges();
        return Task.CompletedTask;
    }

    public override int SaveChanges()
    {
        BeforeSaveChanges();
        // If the base save throws, the exception propagates and AfterSaveChanges is not called.
        int result = base.SaveChanges();
        AfterSaveChanges();
        return result;
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // The hooks are awaited in sequence around the base save, and the cancellation token is
        // passed to each of them.
        await BeforeSaveChangesAsync(cancellationToken).ConfigureAwait(false);
        int result = await base.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await AfterSaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }
}
