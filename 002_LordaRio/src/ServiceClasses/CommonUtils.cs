using LordaRio.Protection;

namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Helpers shared by the window and the console runs.
    /// </summary>
    public static class CommonUtils
    {
        private static readonly object _sync = new object();
        private static IKey _keyWorker;

        /// <summary>
        /// The one licence-key worker of the process, made on first use. Its constructor reads
        /// the resources and may throw InvalidSignException; that reaches the caller.
        /// </summary>
        public static IKey GetKeyWorker()
        {
            lock (_sync)
            {
                if (_keyWorker == null)
                {
                    _keyWorker = new Key();
                }
                return _keyWorker;
            }
        }
    }
}
