namespace MediaManager.EF
{
    public interface IDbSet
    {
        void SaveChanges();
    }
}
