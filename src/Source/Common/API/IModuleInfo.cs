using OutfitTool.API1.Dto;

namespace OutfitTool.API1;

/// <summary>
/// Describes a module. Its own Version is major.minor, while the required API version is a single
/// integer.
/// </summary>
public interface IModuleInfo
{
    // Имя модуля
    string Name { get; }

    // Отображаемое имя модуля
    string DisplayName { get; }

    // Имя файла сборки без расширения .dll
    string AssemblyName { get; }

    // Описание модуля (текст или ссылка на .md файл)
    string Description { get; }

    // Версия этого модуля
    ModuleVersion Version { get; }

    // Необходимая версия API для модуля
    int RequireApiVersion { get; }

    // Заметки об изменениях (текст или ссылка на .md файл)
    string Changes { get; }

    // Имя автора модуля
    string Author { get; }

    // Контактная информация автора (e-mail или ссылка)
    string AuthorContacts { get; }
}
