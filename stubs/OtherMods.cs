// Stand-in of the two other mods that Falling Tree looks up by name: ConfigLib (settings kept in a
// JSON file of the config folder and changed by the player in its settings window) and Dolabra
// (a hybrid tool, here in its axe mode).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;

namespace ConfigLib
{
    public class ConfigLibModSystem : ModSystem
    {
        private readonly Dictionary<string, Config> configs = new Dictionary<string, Config>();

        /// <summary>Manages a mod's settings object: values from the JSON file under GamePaths.ModConfig when present.</summary>
        public void RegisterCustomManagedConfig(string domain, object config, string path = null, Action onSyncedFromServer = null, Action<string> onSettingChanged = null, Action onConfigSaved = null)
        {
            configs[domain] = new Config(config, Path.Combine(GamePaths.ModConfig, path ?? domain + ".json"), onSettingChanged);
        }

        public Config GetConfig(string domain) => configs.GetValueOrDefault(domain);
    }

    public class Config
    {
        private readonly object managed;
        private readonly Action<string> onSettingChanged;
        private readonly Dictionary<string, JsonElement> values = new Dictionary<string, JsonElement>();

        public Config(object managed, string file, Action<string> onSettingChanged)
        {
            this.managed = managed;
            this.onSettingChanged = onSettingChanged;
            if (File.Exists(file)) values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file));
        }

        /// <summary>Copies each loaded value onto the property of the same name.</summary>
        public void AssignSettingsValues(object target)
        {
            foreach (PropertyInfo property in target.GetType().GetProperties())
                if (values.TryGetValue(property.Name, out JsonElement value))
                    property.SetValue(target, value.Deserialize(property.PropertyType));
        }

        /// <summary>What the settings window does when its user changes a setting.</summary>
        public void SetValue(string setting, string value)
        {
            PropertyInfo property = managed.GetType().GetProperty(setting) ?? throw new ArgumentException("No setting " + setting);
            property.SetValue(managed, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            onSettingChanged?.Invoke(setting);
        }
    }
}

namespace Dolabra
{
    public class ItemDolabra : Item
    {
        /// <summary>Breaks the hit block and wears the tool once.</summary>
        public override bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, dropQuantityMultiplier);
            DamageItem(world, byEntity, itemslot, 1);
            return true;
        }
    }
}
