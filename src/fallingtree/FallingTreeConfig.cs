/*
 * Holds four FallingTree settings in a plain object and pushes them into FallingEntityPatch. When
 * the configlib mod is enabled and its mod system is found, the object is registered with it
 * through reflection and filled from its stored values. ConfigLib callbacks then reapply or mirror
 * later changes. Otherwise the server reads the values from world config keys, and a client
 * applies the defaults. On the server every path ends by mirroring the object into the same world
 * config keys the chat commands use.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace FallingTree
{
    public sealed class FallingTreeSettings
    {
        public bool place { get; set; } = true;
        public bool placeLeaves { get; set; } = true;
        public bool domino { get; set; } = true;
        public string fallDir { get; set; } = "forward"; // forward | backwards | random

        /// <summary>
        /// Pushes all four values to FallingEntityPatch, with fallDir going through its string
        /// parser.
        /// </summary>
        public void ApplyToRuntime()
        {
            FallingEntityPatch.SetPlaceMode(place);
            FallingEntityPatch.SetLeavesPlaceMode(placeLeaves);
            FallingEntityPatch.SetDominoMode(domino);
            FallingEntityPatch.SetFallDirectionFromString(fallDir);
        }
    }

    internal static class FallingTreeConfig
    {
        private const string Domain = "fallingtree";
        private static FallingTreeSettings Settings = new FallingTreeSettings();
        public static FallingTreeSettings Current => Settings;

        public static void Register(ICoreAPI api)
        {
            // Each Register call starts from a fresh object holding the defaults, so no values
            // from an earlier call are carried over.
            Settings = new FallingTreeSettings();

            if (!api.ModLoader.IsModEnabled("configlib"))
            {
                // Server-only fallback
                if (api is ICoreServerAPI sapi)
                {
                    // Reading comes first and mirroring second, so keys absent from the world
                    // config get written with their defaults.
                    ReadLegacy(sapi);
                    MirrorToLegacy(sapi);
                }
                Settings.ApplyToRuntime();
                return;
            }

            // ConfigLib integration isolated into noinline method
            RegisterWithConfigLib(api);
        }

        private static void ReadLegacy(ICoreServerAPI sapi)
        {
            Settings.place = sapi.World.Config.GetBool("fallingtree:place", true);
            Settings.placeLeaves = sapi.World.Config.GetBool("fallingtree:placeLeaves", true);
            Settings.domino = sapi.World.Config.GetBool("fallingtree:domino", true);
            Settings.fallDir = sapi.World.Config.GetString("fallingtree:fallDir", "forward");
        }

        private static void MirrorToLegacy(ICoreServerAPI sapi)
        {
            sapi.World.Config.SetBool("fallingtree:place", Settings.place);
            sapi.World.Config.SetBool("fallingtree:placeLeaves", Settings.placeLeaves);
            sapi.World.Config.SetBool("fallingtree:domino", Settings.domino);
            sapi.World.Config.SetString("fallingtree:fallDir", Settings.fallDir);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterWithConfigLib(ICoreAPI api)
        {
            // Found by type name and called only through reflection, so no ConfigLib type appears
            // in this code. A null result takes the same fallback as a disabled configlib.
            var cfgSysObj = api.ModLoader.GetModSystem("ConfigLib.ConfigLibModSystem");
            if (cfgSysObj == null)
            {
                if (api is ICoreServerAPI sapi)
                {
                    ReadLegacy(sapi);
                    MirrorToLegacy(sapi);
                }
                Settings.ApplyToRuntime();
                return;
            }

            var cfgLibType = cfgSysObj.GetType();

            // Prefer 6-arg overload; fall back to any name match
            var mReg6 = cfgLibType.GetMethod(
                "RegisterCustomManagedConfig",
                BindingFlags.Instance | BindingFlags.Public,
                binder: null,
                types: new[] { typeof(string), typeof(object), typeof(string), typeof(Action), typeof(Action<string>), typeof(Action) },
                modifiers: null
            ) ?? cfgLibType.GetMethod("RegisterCustomManagedConfig", BindingFlags.Instance | BindingFlags.Public);

            // The callbacks read the static Settings field when they run. Reload only reapplies; a
            // changed setting reapplies and, on the server, mirrors to world config; save only
            // mirrors.
            Action onReload = () => { Settings.ApplyToRuntime(); };
            Action<string> onSettingChanged = (_) =>
            {
                Settings.ApplyToRuntime();
                if (api is ICoreServerAPI sapi) MirrorToLegacy(sapi);
            };
            Action onSave = () =>
            {
                if (api is ICoreServerAPI sapi) MirrorToLegacy(sapi);
            };

            // If neither lookup found a method, mReg6 is null and registration is skipped. The
            // Settings instance itself is passed, so ConfigLib works on the object ApplyToRuntime
            // reads.
            mReg6?.Invoke(cfgSysObj, new object[] { Domain, Settings, "fallingtree.json", onReload, onSettingChanged, onSave });

            // Populate our POCO with current translated values
            var mGetConfig = cfgLibType.GetMethod("GetConfig", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            // Each reflective step is null-conditional. If GetConfig or AssignSettingsValues is
            // absent, Settings keeps its defaults and is still applied below.
            var wrapper = mGetConfig?.Invoke(cfgSysObj, new object[] { Domain });
            var mAssign = wrapper?.GetType().GetMethod("AssignSettingsValues", BindingFlags.Instance | BindingFlags.Public);
            mAssign?.Invoke(wrapper, new object[] { Settings });

            Settings.ApplyToRuntime();
            if (api is ICoreServerAPI sapi2) MirrorToLegacy(sapi2);
        }
    }
}
