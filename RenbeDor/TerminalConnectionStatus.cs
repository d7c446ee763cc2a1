/*
 * Connection state of a terminal: Init is 0 and Connected is 1.
 */
namespace RenbeDor
{
    public enum TerminalConnectionStatus
    {
        Init = 0,
        Connected
    }

}
