/*
 * Logical connective for joining conditions: And (0) or Or (1).
 */
namespace Common.Service.Pager.Models;

public enum WhereLogic
{
    And,
    Or
}
