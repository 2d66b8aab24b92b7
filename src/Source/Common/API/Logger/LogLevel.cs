/*
 * Levels a LogEntry can carry, one for each ILogger method.
 */
namespace OutfitTool.API1.Logger;

public enum LogLevel
{
    Debug,
    Info,
    Error,
    Warning,
    Critical,
    Status,
}
