/*
 * Holds one settable share id, reached through the static Instance.
 */
namespace MediaManager.Config
{
    public class MediaManagerConfig
    {
        public static MediaManagerConfig Instance { get; } = new MediaManagerConfig();

        public string ShareId { get; set; }
    }
}
