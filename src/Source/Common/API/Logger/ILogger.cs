/*
 * Writes log text at six levels, one method for each LogLevel value.
 */
namespace OutfitTool.API1.Logger;

public interface ILogger
{
    void Debug(string log);

    void Info(string log);

    void Error(string log);

    void Warning(string log);

    void Critical(string log);

    void Status(string log);
}
