/*
 * Casts an int to SourceType without checking that it is a declared value.
 */
namespace MediaManager.Utils
{
    public static class DataConverter
    {
        public static TormeraItems.SourceType IntToSourceType(int value)
        {
            return (TormeraItems.SourceType)value;
        }
    }
}
