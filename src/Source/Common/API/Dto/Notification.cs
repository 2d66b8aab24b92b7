/*
 * Carries the title, message and link for a single notification.
 */
namespace OutfitTool.API1.Dto;

public class Notification
{
    public readonly string Message;

    public readonly string Title;

    public readonly string Href;

    public Notification(string title, string message, string href)
    {
        Message = message;
        Title = title;
        Href = href;
    }
}
