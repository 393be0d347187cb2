/*
 * Drives the add-on store clients against canned HTTP routes installed through FakeWeb. One test
 * runs a Modrinth plugin search and installs the result into the plugins folder. Another runs a
 * CurseForge search, reads the project, lists file versions and installs the chosen file into
 * mods. The last toggles an installed file between its enabled and disabled names. Each test
 * installs into a fresh folder from TestEnv.NewDir.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELTARO.Models;
using ELTARO.Services;
using Xunit;

namespace ELTARO.Tests
{
    /// <summary>The plugin / mod store as the server window's tab calls it.</summary>
    public class AddonsTests
    {
        /// <summary>
        /// Builds one query parameter whose value is a one-element JSON string array. Only the
        /// quoted value is percent-encoded, so ("loaders", "paper") gives loaders=[%22paper%22].
        /// </summary>
        static string ArrayParam(string name, string value) => name + "=[" + Uri.EscapeDataString("\"" + value + "\"") + "]";

        [Fact]
        public async Task ModrinthSearchWithFacetsThenInstallIntoPlugins()
        {
            var web = FakeWeb.Install();
            // Three facet groups are sent: project type plugin (because SearchAsync gets true),
            // game version 1.21.4 and category paper. The route URL spells out the query the
            // client is expected to build, parameter order included.
            string facets = Uri.EscapeDataString("[[\"project_type:plugin\"],[\"versions:1.21.4\"],[\"categories:paper\"]]");
            web.Route("https://api.modrinth.com/v2/search?query=lux&limit=24&index=relevance&facets=" + facets,
                "{\"hits\":[{\"project_id\":\"AbCd\",\"slug\":\"luckperms\",\"title\":\"LuckPerms\",\"categories\":[\"paper\",\"utility\"],\"downloads\":1234567}," +
                "{\"project_id\":\"Zz\",\"slug\":\"fabric-only\",\"title\":\"Other\",\"categories\":[\"fabric\"],\"downloads\":5}]}")
               .Route("https://api.modrinth.com/v2/project/luckperms/version?" + ArrayParam("loaders", "paper") + "&" + ArrayParam("game_versions", "1.21.4"),
                "[{\"version_number\":\"5.4\",\"files\":[{\"url\":\"https://cdn.modrinth.com/data/AbCd/LuckPerms-5.4.jar\",\"filename\":\"LuckPerms-5.4.jar\",\"primary\":true,\"size\":3}]}]")
               .Route("https://cdn.modrinth.com/data/AbCd/LuckPerms-5.4.jar", new byte[] { 7, 7, 7 });

            // The canned answer has two hits, but only LuckPerms lists paper among its categories,
            // so Assert.Single shows that the fabric-only hit is dropped. Its 1234567 downloads
            // are shown as "1.2M".
            var hits = await ModrinthClient.SearchAsync("lux", true, "1.21.4", "paper", CancellationToken.None);
            var hit = Assert.Single(hits);
            Assert.Equal("1.2M", hit.DownloadText);
            Assert.Equal("paper", hit.LoadersText);

            var inst = new ServerInstance { Directory = TestEnv.NewDir(), SoftwareId = "paper" };
            // The version list is queried with the loader from LoaderFor and the game version. The
            // primary file's url and filename then decide what is downloaded and where it lands.
            string path = await ModrinthClient.InstallAsync(hit, inst, "1.21.4", ModrinthClient.LoaderFor(inst, true), null);
            Assert.Equal(Path.Combine(inst.Directory, "plugins", "LuckPerms-5.4.jar"), path);
            Assert.Equal(new byte[] { 7, 7, 7 }, File.ReadAllBytes(path));
            // Passing true to ListInstalled reads the same plugins folder that InstallAsync wrote
            // to.
            Assert.Equal(new[] { "LuckPerms-5.4.jar" }, ModrinthClient.ListInstalled(inst, true));
        }

        [Fact]
        public async Task CurseForgeSearchVersionsAndInstallOfChosenVersionIntoMods()
        {
            var web = FakeWeb.Install();
            const string api = "https://mod.mcimirror.top/curseforge/v1";
            web.Route(api + "/mods/search?gameId=432&classId=6&searchFilter=jei&gameVersion=1.20.1&modLoaderType=1&sortField=2&sortOrder=desc&pageSize=24",
                "{\"data\":[{\"id\":238222,\"slug\":\"jei\",\"name\":\"Just Enough Items\",\"summary\":\"View items\",\"downloadCount\":3500,\"logo\":{\"url\":\"https://media.forgecdn.net/jei.png\"}," +
                "\"categories\":[{\"name\":\"API\"}],\"latestFilesIndexes\":[{\"modLoader\":1},{\"modLoader\":4}]}]}")
               .Route(api + "/mods/238222", "{\"data\":{\"id\":238222,\"slug\":\"jei\",\"name\":\"Just Enough Items\",\"summary\":\"View items\",\"downloadCount\":3500,\"categories\":[{\"name\":\"API\"}]}}")
               .Route(api + "/mods/238222/description", "{\"data\":\"<p>Shows <b>recipes</b></p>\"}")
               .Route(api + "/mods/238222/files?pageSize=50&gameVersion=1.20.1&modLoaderType=1",
                "{\"data\":[{\"id\":5101366,\"displayName\":\"jei-1.20.1-forge-15.3\",\"fileName\":\"jei-1.20.1-forge-15.3.jar\",\"releaseType\":2,\"fileLength\":2048,\"downloadCount\":10," +
                "\"downloadUrl\":null,\"gameVersions\":[\"1.20.1\",\"Forge\"],\"fileDate\":\"2024-05-01T10:00:00Z\"}]}")
               .Route("https://edge.forgecdn.net/files/5101/366/jei-1.20.1-forge-15.3.jar", new byte[] { 4, 2 });

            // Passing false searches mods. The hit's Source equals the constant kept on
            // ModrinthClient, so both stores hand back the same hit type. Although
            // latestFilesIndexes carries two loader entries, LoadersText comes out as just
            // "forge".
            var hit = Assert.Single(await CurseForgeClient.SearchAsync("jei", false, "1.20.1", "forge", CancellationToken.None));
            Assert.Equal(ModrinthClient.SourceCurseForge, hit.Source);
            Assert.Equal("CurseForge", hit.SourceText);
            Assert.Equal("forge", hit.LoadersText);

            var project = await CurseForgeClient.GetProjectAsync(hit, CancellationToken.None);
            // The description route returns HTML, and Body holds only its text: "<p>Shows
            // <b>recipes</b></p>" becomes "Shows recipes".
            Assert.Equal("Shows recipes", project.Body);
            var version = Assert.Single(await CurseForgeClient.GetVersionsAsync(project, "1.20.1", "forge", CancellationToken.None));
            // releaseType 2 is shown as 测试版. The file's mixed gameVersions list ["1.20.1",
            // "Forge"] is split into game versions ("1.20.1") and loaders ("Forge").
            Assert.Equal("测试版", version.TypeText);
            Assert.Equal("1.20.1", version.GameVersionsText);
            Assert.Equal("Forge", version.LoadersText);

            var inst = new ServerInstance { Directory = TestEnv.NewDir(), SoftwareId = "forge" };
            // The file's downloadUrl is null, and the only route serving these bytes is an edge
            // address built from the file id split as 5101/366 plus fileName. The install
            // therefore has to derive that address.
            string path = await CurseForgeClient.InstallVersionAsync(project, version, inst, null);
            Assert.Equal(Path.Combine(inst.Directory, "mods", "jei-1.20.1-forge-15.3.jar"), path);
            Assert.Equal(new byte[] { 4, 2 }, File.ReadAllBytes(path));
        }

        [Fact]
        public void InstalledFileTogglesToDisabledAndBack()
        {
            // SoftwareId is left unset, and false selects the mods folder that the CurseForge test
            // installed into.
            var inst = new ServerInstance { Directory = TestEnv.NewDir() };
            Directory.CreateDirectory(ModrinthClient.TargetDir(inst, false));
            File.WriteAllText(Path.Combine(ModrinthClient.TargetDir(inst, false), "a.jar"), "");

            // Disabling appends ".disabled" and returns the new name, while enabling strips that
            // suffix again. ListInstalled reports the file under whichever name it currently has.
            Assert.Equal("a.jar.disabled", ModrinthClient.Toggle(inst, false, "a.jar", false));
            Assert.Equal(new[] { "a.jar.disabled" }, ModrinthClient.ListInstalled(inst, false));
            Assert.Equal("a.jar", ModrinthClient.Toggle(inst, false, "a.jar.disabled", true));
            Assert.Equal(new[] { "a.jar" }, ModrinthClient.ListInstalled(inst, false));
        }
    }
}
