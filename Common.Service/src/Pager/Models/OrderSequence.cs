/*
 * Sort direction: ascending (0) or descending (1).
 */
namespace Common.Service.Pager.Models;

public enum OrderSequence
{
    ASC,
    DESC
}
