/*
 * Minimal implementation that holds only the soft-delete flag.
 */
namespace Common.Service.Models.SoftDelete;

public class SoftDelete : ISoftDelete
{
    public bool IsDelete { get; set; }
}
