/*
 * Defines the calls a module controller answers: language, startup with a logger, shutdown, its
 * commands, taskbar icon and text, queued notifications and settings.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using OutfitTool.API1.Dto;
using OutfitTool.API1.Logger;

namespace OutfitTool.API1;

public interface IModuleController
{
    void SetLanguage(string language);

    void Init(ILogger logger);

    void Shutdown();

    List<ICommand> GetCommandList();

    BitmapImage GetTaskbarIcon();

    string GetTaskbarIconText();

    Notification PopNotification();

    void OpenSettings();
}
