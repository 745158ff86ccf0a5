/*
 * Stand-in for the recording engine's enums (TormeraItems), which are not part of this back end.
 * The back end only stores and casts their values, so no member is declared.
 */
namespace TormeraItems
{
    public enum SourceType
    {
    }

    public enum ECutQuality
    {
    }
}
