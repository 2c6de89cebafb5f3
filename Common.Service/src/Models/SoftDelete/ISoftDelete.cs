/*
 * Contract for records that are flagged as deleted instead of being removed.
 */
namespace Common.Service.Models.SoftDelete;

public interface ISoftDelete
{
    bool IsDelete { get; set; }
}
