using OutfitTool.API1.Dto;

namespace OutfitTool.API1;

/// <summary>
/// An action a module exposes, with a name, tooltip text and menu item.
/// </summary>
public interface ICommand
{
    // Заголовок комманды
    string Name { get; }

    // Полное описание комманда которое появляется при наведении курсора
    string Description { get; }

    // Пункт контекстного меню команды (текст и изображение)
    CommandContextMenu ContextMenu { get; }

    void Run();
}
