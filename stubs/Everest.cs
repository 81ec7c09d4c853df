// Stand-in for the host: the parts of Everest (Celeste.Mod) that the mod calls, and its loader:
// it registers a mod's custom entities, creates its modules, loads their settings (YAML, through
// YamlDotNet), then calls Load and Initialize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomEntityAttribute : Attribute
    {
        public CustomEntityAttribute(params string[] ids) => IDs = ids;
        public string[] IDs { get; }
    }
}

namespace Celeste.Mod
{
    public class EverestModuleSettings { }
    public class EverestModuleSession { }
    public class EverestModuleSaveData { }

    public abstract class EverestModule
    {
        internal string ModName;

        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public virtual Type SaveDataType => null;
        public EverestModuleSettings _Settings { get; set; }
        public EverestModuleSession _Session { get; set; }
        public EverestModuleSaveData _SaveData { get; set; }

        private string SettingsPath => Path.Combine(Everest.PathGame, "Saves", $"modsettings-{ModName}.celeste");

        public abstract void Load();
        public abstract void Unload();
        public virtual void Initialize() { }

        // A missing file leaves the defaults.
        public virtual void LoadSettings()
        {
            if (SettingsType == null)
                return;
            object settings = File.Exists(SettingsPath)
                ? Everest.Yaml.Deserialize(File.ReadAllText(SettingsPath), SettingsType)
                : null;
            _Settings = (EverestModuleSettings)(settings ?? Activator.CreateInstance(SettingsType));
        }

        public virtual void SaveSettings()
        {
            if (SettingsType == null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, new SerializerBuilder().Build().Serialize(_Settings));
        }

        // The mod options menu: for a settings property P, Everest calls the settings' own
        // CreatePEntry(TextMenu, bool) where one exists. The stand-in builds only those entries.
        public virtual void CreateModMenuSection(TextMenu menu, bool inGame)
        {
            foreach (PropertyInfo property in SettingsType?.GetProperties() ?? Array.Empty<PropertyInfo>())
                SettingsType.GetMethod($"Create{property.Name}Entry", new[] { typeof(TextMenu), typeof(bool) })?.Invoke(_Settings, new object[] { menu, inGame });
        }
    }

    public static class Logger
    {
        public static readonly List<string> Lines = new();

        /// <summary>
        /// Everest adds a level and a time to each line it logs; this stub prints only the tag and
        /// message and keeps every line in Lines.
        /// </summary>
        public static void Log(string tag, string message)
        {
            string line = $"[{tag}] {message}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    // The stand-in clipboard holds what was put there.
    public static class TextInput
    {
        private static string clipboard = "";
        public static string GetClipboardText() => clipboard;
        public static void SetClipboardText(string text) => clipboard = text;
    }

    public static class Everest
    {
        public static string PathGame = Directory.GetCurrentDirectory();
        public static readonly List<EverestModule> Modules = new();
        internal static readonly Dictionary<string, Func<EntityData, Vector2, Entity>> CustomEntities = new();
        internal static readonly IDeserializer Yaml = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();

        public static class Events
        {
            public static class Level
            {
                public delegate void LoadLevelHandler(global::Celeste.Level level, Player.IntroTypes playerIntro, bool isFromLoader);

                public static event LoadLevelHandler OnLoadLevel;

                internal static void LoadLevel(global::Celeste.Level level, Player.IntroTypes playerIntro, bool isFromLoader)
                    => OnLoadLevel?.Invoke(level, playerIntro, isFromLoader);
            }
        }

        public static class Loader
        {
            // Loads a mod from its DLL's types and its content folder (everest.yaml, Graphics/).
            public static void LoadMod(Assembly assembly, string contentFolder)
            {
                string yaml = File.ReadAllText(Path.Combine(contentFolder, "everest.yaml"));
                string name = Yaml.Deserialize<List<ModMetadata>>(yaml)[0].Name;
                // The game's GFX.SpriteBank holds the game's sprites with each mod's Sprites.xml
                // merged in; here it holds only this mod's file, and another LoadMod call replaces
                // it.
                GFX.SpriteBank = new SpriteBank(Path.Combine(contentFolder, "Graphics", "Sprites.xml"));

                // Each ID is bound to the type's (EntityData, Vector2) constructor; Everest also
                // accepts other constructor shapes and an "ID = Method" generator form, which this
                // stub does not split, so such an ID is registered whole.
                foreach (Type type in assembly.GetTypes())
                    foreach (string id in type.GetCustomAttributes<CustomEntityAttribute>().SelectMany(a => a.IDs))
                        CustomEntities[id] = (data, offset) => (Entity)Activator.CreateInstance(type, data, offset);

                List<EverestModule> loaded = new();
                foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(EverestModule)) && !t.IsAbstract))
                {
                    EverestModule module = (EverestModule)Activator.CreateInstance(type);
                    module.ModName = name;
                    module.LoadSettings();
                    if (module.SessionType != null)
                        module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
                    if (module.SaveDataType != null)
                        module._SaveData = (EverestModuleSaveData)Activator.CreateInstance(module.SaveDataType);
                    loaded.Add(module);
                }
                Modules.AddRange(loaded);
                loaded.ForEach(module => module.Load());
                loaded.ForEach(module => module.Initialize());
            }

            public static void UnloadMods()
            {
                Modules.ForEach(module => module.Unload());
                Modules.Clear();
                CustomEntities.Clear();
            }

            private class ModMetadata
            {
                public string Name { get; set; }
            }
        }
    }
}
