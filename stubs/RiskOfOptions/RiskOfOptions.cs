// Stand-in for Risk of Options: the settings menu keeps the options each mod registered.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        static readonly Dictionary<string, List<BaseOption>> byMod = new Dictionary<string, List<BaseOption>>();
        /// <summary>
        /// The option is only recorded under modGuid, and modName is ignored. Risk of Options also
        /// builds a matching control in its settings menu.
        /// </summary>
        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            if (option == null) throw new ArgumentNullException(nameof(option));
            if (!byMod.TryGetValue(modGuid, out var list)) byMod[modGuid] = list = new List<BaseOption>();
            list.Add(option);
        }
        public static IReadOnlyList<BaseOption> OptionsOf(string modGuid) => byMod.TryGetValue(modGuid, out var list) ? list.AsReadOnly() : (IReadOnlyList<BaseOption>)Array.Empty<BaseOption>();
        public static void Reset() => byMod.Clear();
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class IntSliderConfig { public int min = 0, max = 100; }
    public class SliderConfig { public float min = 0f, max = 100f; }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry) { Entry = entry ?? throw new ArgumentNullException(nameof(entry)); }
        public ConfigEntryBase Entry { get; }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, bool restartRequired) : base(configEntry) { RestartRequired = restartRequired; }
        public bool RestartRequired { get; }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry) { Config = config; }
        public IntSliderConfig Config { get; }
    }

    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry) { Config = config; }
        public SliderConfig Config { get; }
    }
}
