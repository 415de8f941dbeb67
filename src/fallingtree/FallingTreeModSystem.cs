/*
 * Start runs on both client and server. It creates one Harmony instance under a fixed id, installs
 * the axe, falling-entity and renderer patches, then registers the settings. The server side also
 * registers the chat commands. Dispose removes only the patches made under that id.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;


namespace FallingTree
{
    public sealed class ModSystem : Vintagestory.API.Common.ModSystem
    {
        private Harmony _harmony;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            _harmony = new Harmony("FallingTree.Patch");
            AxePatch.Apply(_harmony, api);
            FallingEntityPatch.Apply(_harmony);
            RendererPatch.Apply(_harmony); // rotate renderer
            FallingTreeConfig.Register(api);
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            FallingTreeCommands.Register(api);
        }

        public override void Dispose()
        {
            _harmony?.UnpatchAll("FallingTree.Patch");
            _harmony = null;
            base.Dispose();
        }
    }
}
