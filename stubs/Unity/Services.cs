// Stand-in for the Unity engine (Time, Debug, Application, PlayerPrefs, JsonUtility, Resources, attributes), written for this project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Time only moves when Advance is called, and deltaTime always equals unscaledDeltaTime
        /// because this stub has no timeScale. In Unity the engine advances the clock every frame
        /// and scales deltaTime by Time.timeScale.
        /// </summary>
        internal static void Advance(float dt) { deltaTime = unscaledDeltaTime = dt; time += dt; unscaledTime += dt; }
        internal static void ResetClock() => deltaTime = unscaledDeltaTime = time = unscaledTime = 0f;
    }

    public static class Debug
    {
        /// <summary>
        /// These write to standard error instead of Unity's console and log file.
        /// </summary>
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Error: " + exception.GetType().FullName + ": " + exception.Message + Environment.NewLine + exception.StackTrace);
    }

    public static class Application
    {
        static string dataPath;
        /// <summary>
        /// Unlike Unity, where this property is read-only, a path can be set here or taken from
        /// DURAK_DATA_PATH, and the folder is created on every read.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                string path = dataPath ?? Environment.GetEnvironmentVariable("DURAK_DATA_PATH");
                if (string.IsNullOrEmpty(path)) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DurakRoyale");
                Directory.CreateDirectory(path);
                return path;
            }
            set => dataPath = value;
        }
        /// <summary>
        /// Quit only sets a flag for the loop to read, whereas Unity's Quit closes the player and
        /// is ignored in the Editor.
        /// </summary>
        public static void Quit() => EngineLoop.QuitRequested = true;
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string loadedFrom;

        static Dictionary<string, object> Values
        {
            get
            {
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (values != null && loadedFrom == file) return values;
                values = new Dictionary<string, object>();
                loadedFrom = file;
                try
                {
                    if (File.Exists(file))
                        using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
                            foreach (var p in doc.RootElement.EnumerateObject())
                                if (p.Value.ValueKind == JsonValueKind.String) values[p.Name] = p.Value.GetString();
                                else if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out int i)) values[p.Name] = i;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs could not be read: " + e.Message); }
                return values;
            }
        }

        internal static void Unload() { values = null; loadedFrom = null; }
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value ?? string.Empty;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        /// <summary>
        /// Values stay in memory until Save writes PlayerPrefs.json. Unity also saves them by
        /// itself when the application quits.
        /// </summary>
        public static void Save()
        {
            var data = Values;
            Directory.CreateDirectory(Path.GetDirectoryName(loadedFrom));
            string temp = loadedFrom + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, loadedFrom, true);
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { SerializedFieldsOnly } },
            Converters = { new TolerantPrimitives() }
        };
        static readonly JsonSerializerOptions pretty = new JsonSerializerOptions(options) { WriteIndented = true };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? string.Empty : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : options);
        public static T FromJson<T>(string json) => string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, options);

        static void SerializedFieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                var p = info.Properties[i];
                if (p.AttributeProvider is FieldInfo f && Serialized(f)) UnityNulls(p, f.FieldType);
                else info.Properties.RemoveAt(i);
            }
            for (Type t = info.Type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsDefined(typeof(SerializeField)) || !Serialized(f)) continue;
                    var p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                    p.Get = f.GetValue;
                    p.Set = f.SetValue;
                    UnityNulls(p, f.FieldType);
                    info.Properties.Add(p);
                }
            if (info.CreateObject == null && info.Type.IsClass && !info.Type.IsAbstract && info.Type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes) != null)
                try { info.CreateObject = () => Activator.CreateInstance(info.Type, true); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Fields holding UnityEngine.Object references are dropped here, while Unity's JsonUtility
        /// writes them out as an instanceID.
        /// </summary>
        static bool Serialized(FieldInfo f) => !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && !typeof(Object).IsAssignableFrom(f.FieldType) && !typeof(Delegate).IsAssignableFrom(f.FieldType);

        static void UnityNulls(JsonPropertyInfo p, Type type)
        {
            var get = p.Get;
            if (get == null) return;
            if (type == typeof(string)) p.Get = o => get(o) ?? string.Empty;
            else if (type.IsArray) p.Get = o => get(o) ?? Array.CreateInstance(type.GetElementType(), 0);
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) p.Get = o => get(o) ?? Activator.CreateInstance(type);
        }
    }

    sealed class TolerantPrimitives : JsonConverterFactory
    {
        static readonly HashSet<Type> types = new HashSet<Type> { typeof(int), typeof(long), typeof(short), typeof(byte), typeof(uint), typeof(ulong), typeof(float), typeof(double), typeof(bool) };
        public override bool CanConvert(Type t) => types.Contains(t);
        public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o) => (JsonConverter)Activator.CreateInstance(typeof(Tolerant<>).MakeGenericType(t));

        sealed class Tolerant<T> : JsonConverter<T>
        {
            public override bool HandleNull => true;
            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions o) => JsonSerializer.Serialize(writer, value);
            public override T Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
            {
                bool integral = typeof(T) != typeof(float) && typeof(T) != typeof(double);
                object v = r.TokenType switch
                {
                    JsonTokenType.Null => default(T),
                    JsonTokenType.True or JsonTokenType.False => r.GetBoolean(),
                    JsonTokenType.Number when r.TryGetInt64(out long l) => l,
                    JsonTokenType.Number => integral ? Math.Truncate(r.GetDouble()) : r.GetDouble(),
                    JsonTokenType.String => r.GetString(),
                    _ => throw new JsonException("Cannot read " + r.TokenType + " as " + typeof(T).Name)
                };
                return (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Load always gives null and LoadAll an empty array, whereas Unity loads matching assets
        /// from Resources folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static T[] LoadAll<T>(string path) where T : Object => Array.Empty<T>();
    }
}
