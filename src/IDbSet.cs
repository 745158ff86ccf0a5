/*
 * Declares an interface whose only member is a parameterless SaveChanges.
 */
namespace MediaManager.EF
{
    public interface IDbSet
    {
        void SaveChanges();
    }
}
