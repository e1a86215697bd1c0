using System.IO;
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
            var server = $"http://localhost:{PortSingleton.Port}/";
            Assert.NotNull(DesktopApp.Context);
            var page = client.GetStringAsync(server + "index.html").Result;
            Assert.Equal(File.ReadAllText(Path.Combine(DesktopApp.Context.PathsProvider.AppUiDirectory, "index.html")), page);
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync(server + "project/study/cgi-bin/missing.pl").Result.StatusCode);
        }
    }
}
