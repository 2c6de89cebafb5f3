/*
 * One page of results plus paging figures; only TotalCount can be set.
 */
namespace Common.Service.Pager;

public interface IPage<out T>
{
    IReadOnlyList<T> Data { get; }
    int Count { get; }
    int PageNumber { get; }
    int PageSize { get; }
    int TotalCount { get; set; }
    int PageCount { get; }
}
