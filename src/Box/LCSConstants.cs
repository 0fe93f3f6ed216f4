namespace Box
{
    /// <summary>
    /// Mutex names carry the Global\ prefix so that sessions of all users and the service see the
    /// same kernel object.
    /// </summary>
    public static class LCSConstants
    {
        public const string LCSOneInstanceSystemWideMutexName = @"Global\{2C7BC2CD-1E33-4306-BA6D-484B381D7B08}";
        public const string LCSServiceMutexName = @"Global\{9C81B65F-23F1-40D1-A90C-3A63DFB4CB9C}"; //Similar to LCSOneInstanceSystemWideMutexName, but when the Local Com Server service is installed
        public const int LCSServiceDiscoveryTimerMs = 60000; //Every minute, check that the Local Com Server service is not running. If it is running after startup, the user instance of Local Com Server will quit when the timer Elapses. This is needed because LCS after windows startup may be faster than the service starting during system startup. Once the service starts, the user instances must quit so that LCS can run from the Service.

        /// <summary>
        /// Waiting 10000 ms per attempt over 13 retries gives up after about 130 seconds in total.
        /// </summary>
        public const int SystemWideMutexAcquireWaitMs = 10000;
        public const int SystemWideMutexAcquireRetries = 13;



    }
}
