/*
 * Checks that Normalize climbs from Win64 to the game folder and gives null outside one. Also
 * checks that FindIn finds the game in a second library listed in Steam's libraryfolders.vdf.
 */
using System.IO;
using FenleNix.Core;
using Xunit;

namespace FenleNix.Tests
{
    public class GameLocatorTests
    {
        [Fact]
        public void NormalizeClimbsFromWin64OrGivesNull()
        {
            using var box = new Sandbox();
            string win64 = Path.GetDirectoryName(Sandbox.Write(box.Game, "Pal/Binaries/Win64/Palworld-Win64-Shipping.exe", "exe"));

            // Win64, Binaries, Pal, then the game folder: three steps up, the most Normalize
            // allows.
            Assert.Equal(box.Game, GameLocator.Normalize(win64));
            Assert.Equal(box.Game, GameLocator.Normalize(box.Game));
            Assert.Null(GameLocator.Normalize(box.Pack));
        }

        [Fact]
        public void FindLooksInEveryLibraryOfSteam()
        {
            using var box = new Sandbox();
            string steam = Path.Combine(box.Root, "Steam");
            string library = Path.Combine(box.Root, "Games");
            Sandbox.Write(steam, "steamapps/libraryfolders.vdf",
                          "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
            string game = Path.GetDirectoryName(Sandbox.Write(library, "steamapps/common/Palworld/Palworld.exe", "exe"));

            Assert.Equal(game, GameLocator.FindIn(steam));
        }
    }
}
