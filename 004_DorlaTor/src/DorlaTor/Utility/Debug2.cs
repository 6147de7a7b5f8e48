namespace DorlaTor.Utility
{
    /// <summary>
    /// Debug trace of start-up decisions: messages go to the log while IsForDebug is set.
    /// </summary>
    public static class Debug2
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static bool IsForDebug { get; set; }

        public static void Assert(string message)
        {
            if (IsForDebug)
            {
                Logger.Debug(message);
            }
        }
    }
}
