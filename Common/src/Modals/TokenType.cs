/*
 * Enumerates two token kinds: Planner (value 0) and Desk (value 1).
 */
namespace Common.Modals
{
    public enum TokenType
    {
        Planner,
        Desk,
    }
}
