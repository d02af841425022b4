// Stand-in for the mod loader (MelonLoader): the registration attribute, the mod base class and its
// console logger. The real loader is not available here.
using System;
using System.Reflection;

namespace MelonLoader;

/// <summary>Names the assembly's mod type for the loader, with its display name and version.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
{
    public Type SystemType { get; } = type;
    public string Name { get; } = name;
    public string Version { get; } = version;
    public string Author { get; } = author;
}

public abstract class MelonMod
{
    private MelonLogger.Instance logger;
    private HarmonyLib.Harmony harmony;

    /// <summary>The registration of the assembly this mod lives in, as the loader reads it.</summary>
    public MelonInfoAttribute Info => GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
    public MelonLogger.Instance LoggerInstance => logger ??= new MelonLogger.Instance(Info?.Name ?? GetType().Name);
    public HarmonyLib.Harmony HarmonyInstance => harmony ??= new HarmonyLib.Harmony(GetType().Assembly.FullName);

    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
}

public static class MelonLogger
{
    public static void Msg(string text) => Write(null, "", text);
    public static void Warning(string text) => Write(null, "[Warning] ", text);
    public static void Error(string text) => Write(null, "[Error] ", text);

    private static void Write(string name, string level, string text) =>
        Console.WriteLine((name is null ? "" : $"[{name}] ") + level + text);

    /// <summary>A logger that prefixes each line with its mod's name.</summary>
    public sealed class Instance(string name)
    {
        public string Name { get; } = name;
        public void Msg(string text) => Write(Name, "", text);
        public void Warning(string text) => Write(Name, "[Warning] ", text);
        public void Error(string text) => Write(Name, "[Error] ", text);
    }
}
