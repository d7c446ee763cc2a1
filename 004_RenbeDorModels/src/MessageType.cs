namespace RenbeDor.Models
{
    /// <summary>
    /// Kinds of terminal message; Default is zero and therefore the unset value.
    /// </summary>
    public enum MessageType
    {
        Default,
        TerminalReady,
        Json,
        LocalMode,
        PrintText,
        DisplayText,
        TLD,
    }
}
