using log4net;

namespace MediaManager.EF
{
    public static class LogHelper
    {
        /// <summary>
        /// The back end's one logger, MoDb.Logger.
        /// </summary>
        public static ILog Logger => MoDb.Logger;
    }
}
