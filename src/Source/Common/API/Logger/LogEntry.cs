/*
 * Event data for one log line: its level, its text and the local time it was created.
 */
namespace OutfitTool.API1.Logger;

public class LogEntry : EventArgs
{
    public LogLevel Level;
    public string Message;
    public DateTime LogDateTime;

    public LogEntry(LogLevel level, string message)
    {
        Level = level;
        Message = message;
        LogDateTime = DateTime.Now;
    }
}
