namespace NetsMessageConverter.Handlers
{
    /// <summary>
    /// The terminal library's DelegateCommunication value: bypass (1) hands the terminal link to
    /// the agent's own socket server.
    /// </summary>
    public enum DoDelegation
    {
        bypass = 1
    }
}
