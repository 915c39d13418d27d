// Stand-in for the Everest mod loader, written from what the mod calls: no part of the mod.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod {
    public static class Everest {
        /// <summary>
        /// The saves folder that holds each module's settings file; the host sets it.
        /// </summary>
        public static string SavePath = "Saves";

        public static class Events {
            public static class Level {
                public delegate void EndHandler(global::Celeste.Level level, Scene nextScene,
                    ref bool shouldReloadPortraits, ref bool shouldDissociateEntities);

                public static event Action<global::Celeste.Level, global::Celeste.Player.IntroTypes, bool> OnLoadLevel;
                public static event Action<global::Celeste.Level> OnAfterUpdate;
                public static event EndHandler OnEnd;

                internal static void LoadLevel(global::Celeste.Level level, global::Celeste.Player.IntroTypes playerIntro,
                    bool isFromLoader) => OnLoadLevel?.Invoke(level, playerIntro, isFromLoader);

                internal static void AfterUpdate(global::Celeste.Level level) => OnAfterUpdate?.Invoke(level);

                internal static void End(global::Celeste.Level level, Scene nextScene) {
                    bool shouldReloadPortraits = false, shouldDissociateEntities = false;
                    OnEnd?.Invoke(level, nextScene, ref shouldReloadPortraits, ref shouldDissociateEntities);
                }
            }

            public static class Player {
                public static event Action<global::Celeste.Player> OnDie;

                internal static void Die(global::Celeste.Player player) => OnDie?.Invoke(player);
            }
        }
    }

    public abstract class EverestModule {
        public EverestModuleSettings _Settings;

        public virtual Type SettingsType => null;

        /// <summary>
        /// This stub names the file after the assembly, whereas Everest names it after the module's
        /// metadata name.
        /// </summary>
        private string SettingsPath =>
            Path.Combine(Everest.SavePath, $"modsettings-{GetType().Assembly.GetName().Name}.celeste");

        public abstract void Load();
        public abstract void Unload();

        public void LoadSettings() {
            if (File.Exists(SettingsPath))
                _Settings = (EverestModuleSettings) new DeserializerBuilder().IgnoreUnmatchedProperties().Build()
                    .Deserialize(File.ReadAllText(SettingsPath), SettingsType);
            _Settings ??= (EverestModuleSettings) Activator.CreateInstance(SettingsType);
        }

        public void SaveSettings() {
            Directory.CreateDirectory(Everest.SavePath);
            File.WriteAllText(SettingsPath, new SerializerBuilder().Build().Serialize(_Settings));
        }

        /// <summary>
        /// A header, then per property: its Create{Property}Entry method where the settings class has
        /// one, else an option for an enum property that is not ignored.
        /// </summary>
        public void CreateModMenuSection(TextMenu menu, bool inGame) {
            var type = SettingsType;
            menu.Add(new TextMenu.SubHeader(Dialog.Clean(type.GetCustomAttribute<SettingNameAttribute>()?.Name)));
            foreach (var property in type.GetProperties()) {
                var create = type.GetMethod($"Create{property.Name}Entry", [typeof(TextMenu), typeof(bool)]);
                if (create != null) {
                    create.Invoke(_Settings, [menu, inGame]);
                }
                else if (property.GetCustomAttribute<SettingIgnoreAttribute>() == null && property.PropertyType.IsEnum) {
                    var values = Enum.GetValues(property.PropertyType).Cast<object>().ToList();
                    menu.Add(new TextMenu.Option(Dialog.Clean(property.GetCustomAttribute<SettingNameAttribute>()?.Name),
                        values, values.IndexOf(property.GetValue(_Settings)), value => property.SetValue(_Settings, value)));
                }
            }
        }
    }

    public abstract class EverestModuleSettings { }

    public class SettingNameAttribute : Attribute {
        public readonly string Name;

        public SettingNameAttribute(string name) => Name = name;
    }

    public class SettingIgnoreAttribute : Attribute { }

    public enum LogLevel {
        Info,
        Warn,
        Error
    }

    public static class Logger {
        /// <summary>
        /// This stub drops the level and prints only tag and message, whereas Everest's logger also
        /// records the level.
        /// </summary>
        public static void Log(LogLevel level, string tag, string message) => Console.WriteLine($"[{tag}] {message}");
    }
}
