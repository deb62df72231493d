namespace EventLogManager
{
    /// <summary>
    /// State of the logbook; WcfServer sends it to the clients as an int.
    /// </summary>
    public enum LogBookState
    {
        NotReady,
        Busy,
        NormalNotOperating,
        NormalOperating,
        DBOffline,
        DBAlmostNearOverflow,
        DBNearOverflow,
        ELM_PROCESSING,
        ELM_NO_WRITE_PERMISSION
    }
}
