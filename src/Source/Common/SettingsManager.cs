/*
 * Persists one settings object of type T as a named group inside a settings.yaml that several
 * groups share. By default the file lives in an OutfitTools folder under the user profile.
 * LoadSettings caches the parsed object. SaveSettings rereads the file so other groups survive,
 * replaces its own group, and writes through a temp file while keeping the previous file as
 * settings.yaml.bak. Reads fall back to that backup when the main file is missing, blank or
 * unparseable. Both public calls hold SettingsFileLock, and StringSerializableConverter writes
 * IStringSerializable members as plain strings.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace OutfitTool.API1;

public class SettingsManager<T> where T : new()
{
    /// <summary>
    /// Top-level shape of the file: a map from each group name to that group's settings.
    /// </summary>
    private sealed class SettingsContainer
    {
        public Dictionary<string, object> Groups { get; set; }
    }

    private readonly string _settingsFilePath;
    private readonly string _backupFilePath;
    /// <summary>
    /// The group key is the simple type name, without its namespace.
    /// </summary>
    private readonly string _groupName;
    /// <summary>
    /// Cache filled by LoadSettings and SaveSettings. It stays null until one of them runs.
    /// </summary>
    private T _instance;

    public SettingsManager()
        : this(null) { }

    /// <summary>
    /// A null or blank directory selects the default folder. The folder is created here so later
    /// writes can find it.
    /// </summary>
    public SettingsManager(string settingsDirectory)
    {
        _groupName = typeof(T).Name;
        string directory = settingsDirectory;
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "OutfitTools"
            );
        }
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        _settingsFilePath = Path.Combine(directory, "settings.yaml");
        _backupFilePath = _settingsFilePath + ".bak";
    }

    public T LoadSettings(bool force = false)
    {
        // The cached reference is returned as is, so changes on disk are seen only when force is
        // true.
        if (_instance != null && !force)
            return _instance;

        using var fileLock = SettingsFileLock.Acquire();
        _instance = LoadFromDisk();
        return _instance;
    }

    public void SaveSettings(T settings)
    {
        if (settings == null)
            return;

        using var fileLock = SettingsFileLock.Acquire();
        // Rereads the whole file so that groups written by other types are kept. With
        // throwOnReadError set, I/O and access errors escape. Otherwise the save would start from
        // an empty container and drop those groups when it writes.
        SettingsContainer container = LoadContainerFromDisk(throwOnReadError: true) ?? new SettingsContainer();
        container.Groups ??= new Dictionary<string, object>();
        // Stores the live object, which the serializer writes with camelCase member names, the
        // same keys LoadFromDisk looks up.
        container.Groups[_groupName] = settings;

        ISerializer serializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .WithTypeConverter(new StringSerializableConverter())
            .Build();
        string yamlOutput = serializer.Serialize(container);
        WriteAtomically(yamlOutput);
        // The cache changes only after WriteAtomically returns without throwing.
        _instance = settings;
    }

    private T LoadFromDisk()
    {
        if (!File.Exists(_settingsFilePath) && !File.Exists(_backupFilePath))
        {
            return new T();
        }

        SettingsContainer container = LoadContainerFromDisk();
        if (container?.Groups == null || !container.Groups.TryGetValue(_groupName, out object groupObj))
        {
            return new T();
        }

        T settings = new T();
        // YamlDotNet turns an untyped mapping into Dictionary<object, object>. Any other shape,
        // such as a scalar, leaves every default in place.
        if (!(groupObj is Dictionary<object, object> map))
        {
            return settings;
        }

        foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            // Follows the serializer's naming, so for example a field AutoStart is read from key
            // autoStart. A missing key keeps the value from new T().
            string key = CamelCaseNamingConvention.Instance.Apply(field.Name);
            if (!map.TryGetValue(key, out object value))
            {
                continue;
            }

            try
            {
                // A failed conversion affects only this member, and the remaining members still
                // load.
                field.SetValue(settings, ConvertTo(value, field.FieldType));
            }
            catch
            {
                // Keep defaults when legacy values cannot be converted.
            }
        }

        // Properties follow the same rules as fields. A property without a public setter makes
        // SetValue throw, so it keeps its default.
        foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            string key = CamelCaseNamingConvention.Instance.Apply(property.Name);
            if (!map.TryGetValue(key, out object value))
            {
                continue;
            }

            try
            {
                property.SetValue(settings, ConvertTo(value, property.PropertyType));
            }
            catch
            {
                // Keep defaults when legacy values cannot be converted.
            }
        }

        return settings;
    }

    private SettingsContainer LoadContainerFromDisk(bool throwOnReadError = false)
    {
        string[] sourcePaths = [_settingsFilePath, _backupFilePath];
        foreach (string sourcePath in sourcePaths)
        {
            if (!File.Exists(sourcePath))
            {
                continue;
            }

            // The filter below swallows every error when throwOnReadError is false. When it is
            // true, only IOException and UnauthorizedAccessException propagate, and parse errors
            // still move on to the next source.
            try
            {
                string yaml = File.ReadAllText(sourcePath);
                // A blank file, or one that parses without groups, falls through to the backup.
                if (string.IsNullOrWhiteSpace(yaml))
                {
                    continue;
                }

                IDeserializer deserializer = new DeserializerBuilder()
                    .WithNamingConvention(CamelCaseNamingConvention.Instance)
                    .Build();
                // No custom converters are registered here, so values stay raw (strings, lists,
                // maps) and ConvertTo shapes them later.
                SettingsContainer container = deserializer.Deserialize<SettingsContainer>(yaml);
                if (container?.Groups != null)
                {
                    return container;
                }
            }
            catch (Exception ex) when (!throwOnReadError || ex is not (IOException or UnauthorizedAccessException))
            {
                // Try backup source below or return null to apply defaults.
            }
        }

        return null;
    }

    private void WriteAtomically(string yamlOutput)
    {
        string directory = Path.GetDirectoryName(_settingsFilePath);
        Directory.CreateDirectory(directory);
        // The temp file sits beside the target, which keeps File.Replace and File.Move on one
        // volume. The GUID keeps its name unique.
        string tempPath = Path.Combine(directory, ".settings." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(tempPath, yamlOutput, new UTF8Encoding(false));
            if (File.Exists(_settingsFilePath))
            {
                try
                {
                    // Swaps in the new file and moves the previous one to the .bak path in one
                    // call. Passing true ignores metadata merge errors.
                    File.Replace(tempPath, _settingsFilePath, _backupFilePath, true);
                }
                catch (PlatformNotSupportedException)
                {
                    // Taken when File.Replace is unsupported or fails with an I/O error.
                    ReplaceFallback(tempPath);
                }
                catch (IOException)
                {
                    ReplaceFallback(tempPath);
                }
            }
            else
            {
                // First save: there is nothing to back up, so a plain move is enough.
                File.Move(tempPath, _settingsFilePath);
            }
        }
        finally
        {
            // The temp file is still present only if the replace or move never consumed it, for
            // example after an exception.
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                    // Leave the orphaned temp file if it cannot be deleted.
                }
            }
        }
    }

    /// <summary>
    /// Copies the current file to the backup, then deletes it and moves the temp file in. If the
    /// process stops between the delete and the move, LoadContainerFromDisk still finds the old
    /// contents in the backup.
    /// </summary>
    private void ReplaceFallback(string tempPath)
    {
        if (File.Exists(_settingsFilePath))
        {
            File.Copy(_settingsFilePath, _backupFilePath, true);
            File.Delete(_settingsFilePath);
        }

        File.Move(tempPath, _settingsFilePath);
    }

    /// <summary>
    /// Turns a raw YAML value into the member type, recursing into arrays, List&lt;T&gt; and
    /// Dictionary&lt;K,V&gt;. Parse errors in the scalar path come out as InvalidCastException.
    /// </summary>
    private static object ConvertTo(object value, Type type)
    {
        if (value == null)
        {
            return null;
        }

        if (type == typeof(string))
        {
            // Any value, a list included, becomes its ToString text.
            return value.ToString();
        }

        if (type.IsArray)
        {
            Type elementType = type.GetElementType() ?? typeof(object);
            var sequence = value as System.Collections.IEnumerable;
            if (sequence == null)
            {
                return null;
            }

            List<object> items = new List<object>();
            foreach (object item in sequence)
            {
                items.Add(ConvertTo(item, elementType));
            }

            Array array = Array.CreateInstance(elementType, items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                // Null items are skipped so that the slot keeps its default, for example 0 in an
                // int[]. SetValue cannot store null in a value-type array.
                if (items[i] != null)
                {
                    array.SetValue(items[i], i);
                }
            }
            return array;
        }

        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            Type listElementType = type.GenericTypeArguments[0];
            var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(listElementType));
            var sequence = value as System.Collections.IEnumerable;
            // A value that is not enumerable falls through to the scalar handling below.
            if (sequence != null)
            {
                foreach (object item in sequence)
                {
                    list.Add(ConvertTo(item, listElementType));
                }
                return list;
            }
        }

        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            Type keyType = type.GenericTypeArguments[0];
            Type valueType = type.GenericTypeArguments[1];
            var dictionary = (System.Collections.IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(keyType, valueType));
            var map = value as IEnumerable<KeyValuePair<object, object>>;
            if (map != null)
            {
                foreach (KeyValuePair<object, object> item in map)
                {
                    // YAML keys arrive as strings. Enum keys are parsed by name, and other keys go
                    // through Convert.ChangeType with invariant culture, so "3" becomes 3. A
                    // repeated converted key makes Add throw.
                    object convertedKey = keyType.IsEnum ? Enum.Parse(keyType, item.Key.ToString()) : Convert.ChangeType(item.Key, keyType, CultureInfo.InvariantCulture);
                    object convertedValue = ConvertTo(item.Value, valueType);
                    dictionary.Add(convertedKey, convertedValue);
                }
                return dictionary;
            }
        }

        string serialized = value.ToString();
        if (serialized == null)
        {
            return null;
        }

        if (typeof(IStringSerializable).IsAssignableFrom(type))
        {
            // Requires a public parameterless constructor. The result is whatever FromString
            // returns, not the created instance.
            return (Activator.CreateInstance(type) as IStringSerializable)?.FromString(serialized);
        }

        try
        {
            if (type.IsEnum)
            {
                // Accepts a member name or a numeric string, and the case must match.
                return Enum.Parse(type, serialized);
            }

            // A bool is true for "1" or any casing of "true" and false for anything else, and it
            // never throws. Numbers use invariant culture, so "1.5" reads the same under any
            // locale. Other type codes return the raw value, which SetValue accepts only if it
            // already fits; otherwise the member keeps its default.
            return Type.GetTypeCode(type) switch
            {
                TypeCode.Boolean => serialized == "1" || (bool.TryParse(serialized, out bool parsed) && parsed),
                TypeCode.String => serialized,
                TypeCode.Int32 => int.Parse(serialized, CultureInfo.InvariantCulture),
                TypeCode.Single => float.Parse(serialized, CultureInfo.InvariantCulture),
                TypeCode.Double => double.Parse(serialized, CultureInfo.InvariantCulture),
                TypeCode.Decimal => decimal.Parse(serialized, CultureInfo.InvariantCulture),
                TypeCode.DateTime => DateTime.Parse(serialized, CultureInfo.InvariantCulture),
                _ => value,
            };
        }
        catch (Exception ex)
        {
            throw new InvalidCastException($"Unable to convert value '{value}' to type '{type.Name}'.", ex);
        }
    }
}

// Writes an IStringSerializable value as the one string that ConvertTo reads back through FromString.
internal sealed class StringSerializableConverter : IYamlTypeConverter
{
    public bool Accepts(Type type) => typeof(IStringSerializable).IsAssignableFrom(type);

    public object ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
    {
        // Expects a scalar node, and Consume throws on a mapping or sequence.
        return (Activator.CreateInstance(type) as IStringSerializable)?.FromString(parser.Consume<Scalar>().Value);
    }

    public void WriteYaml(IEmitter emitter, object value, Type type, ObjectSerializer serializer)
    {
        // Emits the ToString text, so the value lands in YAML as a single scalar.
        serializer(value?.ToString());
    }
}

// Shared, cross-process lock for reading and writing the shared settings.yaml.
internal sealed class SettingsFileLock : IDisposable
{
    /// <summary>
    /// The Local\ prefix limits the mutex to the current Windows session.
    /// </summary>
    private const string MutexName = "Local\\OutfitTool.Settings";
    private static readonly object ThreadLock = new object();
    private readonly Mutex _mutex;
    private bool _hasMutex;
    private bool _hasThreadLock;

    private SettingsFileLock(Mutex mutex)
    {
        _mutex = mutex;
    }

    public static SettingsFileLock Acquire(TimeSpan? timeout = null)
    {
        // Each acquire opens its own handle to the same named mutex. Passing false means ownership
        // comes only from WaitOne.
        var mutex = new Mutex(false, MutexName);
        // The monitor is taken first, so only one thread of this process waits on the mutex at a
        // time. Dispose releases it after the mutex.
        Monitor.Enter(ThreadLock);
        try
        {
            bool acquired;
            try
            {
                // Waits 10 seconds unless a timeout is given.
                acquired = mutex.WaitOne(timeout ?? TimeSpan.FromSeconds(10));
            }
            catch (AbandonedMutexException)
            {
                // Another holder exited without releasing the mutex, but ownership still passes to
                // this thread.
                acquired = true;
            }

            if (!acquired)
            {
                throw new TimeoutException("Не удалось получить блокировку settings.yaml.");
            }

            return new SettingsFileLock(mutex) { _hasMutex = true, _hasThreadLock = true };
        }
        catch
        {
            // On a timeout or any other failure, frees the monitor and the handle before
            // rethrowing.
            Monitor.Exit(ThreadLock);
            mutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Must run on the acquiring thread, because both mutex ownership and the monitor belong to
    /// that thread. The using var in LoadSettings and SaveSettings keeps it there.
    /// </summary>
    public void Dispose()
    {
        if (_hasMutex)
        {
            _mutex.ReleaseMutex();
            _hasMutex = false;
        }

        if (_hasThreadLock)
        {
            Monitor.Exit(ThreadLock);
            _hasThreadLock = false;
        }

        _mutex.Dispose();
    }
}
