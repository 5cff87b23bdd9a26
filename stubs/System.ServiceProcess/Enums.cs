namespace System.ServiceProcess
{
    // Stand-ins for the framework's enums of System.ServiceProcess (the values of the service API).
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public enum ServiceStartMode
    {
        Boot = 0, System = 1, Automatic = 2, Manual = 3, Disabled = 4
    }

    public enum ServiceAccount
    {
        LocalService = 0, NetworkService = 1, LocalSystem = 2, User = 3
    }
}
