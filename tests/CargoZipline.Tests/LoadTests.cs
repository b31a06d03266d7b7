/*
 * Checks start-up after World.Fresh. The log must report every asset loaded and the kit item built
 * from another item. The config file must be written with its host line section and a max length
 * of 60. The kit's prefab must be registered with the network manager, priced at 110.
 */
using System.IO;
using System.Linq;
using Unity.Netcode;
using Xunit;

namespace CargoZipline.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingWritesTheConfigAndBuildsTheKitIntoTheStore()
        {
            World.Fresh();
            Assert.Contains("Zipline: assets loaded (kit True, post True, trolley True, cable True, icon True).", World.Log);
            Assert.Contains("Zipline: item built from \"Pro-flashlight\"", World.Log);
            string cfg = File.ReadAllText(Path.Combine("BepInEx", "config", "zenlebex.lethalcompany.cargozipline.cfg"));
            Assert.Contains("[Line (host)]", cfg);
            Assert.Contains("Max length = 60", cfg);
            Assert.NotNull(Registry.Icon);
            Assert.NotNull(Registry.RollClip);
            Assert.Contains(NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs, p => p.Prefab == Registry.Prefab);
            Assert.Equal(110, Registry.Item.creditsWorth);
        }
    }
}
