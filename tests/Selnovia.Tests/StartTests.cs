/*
 * Checks the plugin's startup: it is enabled, more than 100 settings are bound, StackSize starts
 * at 500, the selnovia and g commands exist, and every type marked [HarmonyPatch] has at least one
 * patch applied.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Selnovia.Tests
{
    public class StartTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public StartTests(Host host) { m_host = host; }

        [Fact]
        public void AwakeBindsSettingsRegistersCommandsAndBindsEveryPatch()
        {
            Assert.True(Plugin.Instance.enabled);
            Assert.True(Plugin.Instance.Config.Count() > 100);
            Assert.Equal(500, Plugin.StackSize.Value);
            Assert.Contains("selnovia", Terminal.commands.Keys);
            Assert.Contains("g", Terminal.commands.Keys);

            // Gathers the declaring types of every prefix, postfix, transpiler and finalizer owned
            // by Plugin.Guid, across all patched methods.
            var applied = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Where(patch => patch.owner == Plugin.Guid)
                .Select(patch => patch.PatchMethod.DeclaringType)
                .ToHashSet();
            var declared = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            // The names of patch classes that bound nothing are shown when this fails.
            Assert.Empty(declared.Where(t => !applied.Contains(t)).Select(t => t.Name));
        }
    }
}
