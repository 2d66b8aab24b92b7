/*
 * Pairs the text and image that make up one command's context-menu item.
 */
using System.Windows.Media.Imaging;

namespace OutfitTool.API1.Dto;

public class CommandContextMenu
{
    public CommandContextMenu(string text, BitmapImage image)
    {
        Text = text;
        Image = image;
    }

    public string Text { get; set; }

    public BitmapImage Image { get; set; }
}
