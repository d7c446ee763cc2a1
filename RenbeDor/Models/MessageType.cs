/*
 * Names incoming message kinds as seven base values, Default 0 through TLD 6, plus many alias
 * names equal to one of them. Comparing or switching on a MessageType therefore sees only seven
 * cases, and a switch may not list an alias beside its base as a separate label.
 */
namespace RenbeDor.Models
{
    public enum MessageType
    {
        Default,
        TerminalReady,
        Json,
        LocalMode,
        PrintText,
        DisplayText,
        TLD,

        // Spellings of the same messages in the commands: aliases, since Type returns only the
        // members above.
        JSON = Json, JSON_DATA = Json, JsonReceived = Json, DfsJson = Json, Dfs13 = Json, Dfs13JsonReceived = Json,
        DeviceAttribute = Json, Device = Json, Xml = Json, NetsHostResponse = Json, SecondQueueResponse = Json,
        ProcessMsV2_JSON = Json,
        /// <summary>
        /// For example, Enum.Parse of TRANSACTION gives 3, the same value as LocalMode, so code
        /// checking for LocalMode accepts it.
        /// </summary>
        LOCAL_MODE = LocalMode, LocalJson = LocalMode, Dfs13LocalMode = LocalMode, ProcessMsV2_LocalMode = LocalMode,
        TRANSACTION = LocalMode,
        PRINT_TEXT = PrintText, Dfs13PrintText = PrintText, PrintReq = PrintText, ReceivedText = PrintText,
        ProcessMsV2_ReceivedText = PrintText,
        DISPLAY_TEXT = DisplayText, Dfs13DisplayText = DisplayText, EndToEnd = DisplayText,
        TERMINAL_READY = TerminalReady, READY = TerminalReady, ProcessMsV2_TerminalReady = TerminalReady,
    }
}
