/*
 * Marks an item as Removed or Discovered; the default zero names neither.
 */
namespace JalleRio
{
    public enum ChangeStatus
    {
        Removed = 1,
        Discovered = 2
    }
}
