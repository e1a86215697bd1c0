using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;
using Autofac;
using CAPIDesktop.Forms;
using CAPIDesktop.Utils;
using Xunit;

namespace CAPI.Tests
{
    public class DesktopAppTests
    {
        [Fact]
        public void StartUpCreatesHomeFoldersAndDatabaseAndResolvesMainForm()
        {
            var paths = DesktopApp.Context.PathsProvider;
            Assert.True(Directory.Exists(paths.CacheDirectory));
            Assert.True(Directory.Exists(Path.Combine(paths.FilesDirectory, "projects")));
            Assert.True(File.Exists(Path.Combine(paths.DatabaseDirectory, "capi_desktop.sqlite")));
            Assert.Same(DesktopApp.MainForm, DesktopApp.Container.Resolve<MainForm>());
            Assert.Same(DesktopApp.MainForm, DesktopApp.Bridge.UiHost);
            Assert.Contains("Started Owin Server", DesktopApp.Log);
        }

        [Fact]
        public void LocalWebServerServesThePageAndNoMissingPerlScript()
        {
            var client = new HttpClient();
            Assert.NotNull(DesktopApp.Context); // started
            var server = $"http://localhost:{PortSingleton.Port}/";
            var page = client.GetStringAsync(server + "index.html").Result;
            Assert.Equal(File.ReadAllText(Path.Combine(DesktopApp.Context.PathsProvider.AppUiDirectory, "index.html")), page);
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync(server + "project/study/cgi-bin/missing.pl").Result.StatusCode);
        }

        [Fact]
        public void PageCallsEveryBridgeActionAndDefinesWhatTheHostCalls()
        {
            var output = Programs.Output("src/CAPIDesktop");
            Assert.True(File.Exists(Path.Combine(output, "www", "font-awesome-4.4.0", "fonts", "FontAwesome-webfont.ttf")));
            var page = File.ReadAllText(Path.Combine(output, "www", "index.html"));
            var bridge = File.ReadAllText(Path.Combine(Programs.Root, "src/CAPIDesktop/Cordova/CapiBridge.cs"));
            var actions = Regex.Matches(bridge, @"case ""(\w+)"":").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(16, actions.Count);
            Assert.All(actions, action => Assert.Contains($"external.Execute(\"{action}\"", page));
            Assert.All(new[] { "ReceiveFromExternal:", "function PauseApp(", "function ResumeApp(", "function InitializeProjectsPage(", "function HideProgressOverlay(" },
                name => Assert.Contains(name, page));
        }
    }
}
