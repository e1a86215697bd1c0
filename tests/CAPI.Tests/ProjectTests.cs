using System;
using System.IO;
using System.Linq;
using CAPIDesktop.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CAPI.Tests
{
    /// <summary>Projects through CapiBridge.Execute against the stand-in project server.</summary>
    public class ProjectTests
    {
        private static readonly string Loaded = JObject.Parse("{enter_password:false,invalid_password:false,project_has_studies:true}").ToString();

        [Fact]
        public void AddProjectWithoutPassword()
        {
            using (var server = new ProjectServerRun())
            {
                var value = Page.Value("loadproject", new { projectlink = server.Link });
                Assert.Equal(Loaded, value.ToString());
                Assert.Contains(server.Link, Page.Links());
            }
        }

        [Fact]
        public void PasswordErrorsUpCheckAndRemove()
        {
            using (var locked = new ProjectServerRun("secret"))
            using (var open = new ProjectServerRun())
            {
                var link = new { projectlink = locked.Link };
                Assert.True((bool)Page.Value("loadproject", link)["enter_password"]);
                Assert.True((bool)Page.Value("projectpassword", new { projectlink = locked.Link, password = "wrong", isprojectload = true })["invalid_password"]);
                Assert.DoesNotContain(locked.Link, Page.Links());
                Assert.Equal(Loaded, Page.Value("projectpassword", new { projectlink = locked.Link, password = "secret", isprojectload = true }).ToString());
                Assert.Contains(locked.Link, Page.Links());

                // A bad call gets one reply; a 404 names the host's first label, and the queue moves on.
                var key = Guid.NewGuid().ToString("n");
                DesktopApp.Bridge.Execute("getsurveylist", key, "not json");
                Assert.StartsWith("Invalid data sent: ", (string)DesktopApp.Reply(key)["error"]);
                Assert.Single(DesktopApp.Scripts, l => l.Contains(key));
                Assert.Equal("Unknown action 'nosuch'", Page.Error("nosuch"));
                Assert.StartsWith("The project <span class=\"sans_bold\">localhost</span> cannot be found on the server.", Page.Error("projectpassword",
                    new { projectlink = $"http://localhost:{PortSingleton.Port}/demo", password = "x", isprojectload = false }));
                Assert.Equal("Please enter a complete project link.", Page.Error("loadproject", new { projectlink = "" }));
                Assert.Equal("Project links may only start with http or https.", Page.Error("loadproject", new { projectlink = "ftp://127.0.0.1/x" }));
                Assert.Equal("An error occurred while communicating with the server.",
                    Page.Error("loadproject", new { projectlink = $"http://127.0.0.1:{Programs.FreePort()}/none" }));
                Assert.Equal("That project link is already synced to this device.", Page.Error("loadproject", link));

                Assert.Equal("{}", Page.Value("projectupcheck", link).ToString());
                File.WriteAllText(Path.Combine(locked.Root, "password"), "changed");
                Assert.Equal("enter_password", (string)Page.Value("projectupcheck", link)["status"]);

                // A project without studies on this device is deleted at once.
                Assert.Equal("{}", Page.Value("removeproject", link).ToString());
                Assert.DoesNotContain(locked.Link, Page.Links());

                // Force-remove deletes the project's studies too.
                Page.Value("loadproject", new { projectlink = open.Link });
                Assert.Contains(Page.Value("getsurveylist", new { manual_save = true }), s => (string)s["project_link"] == open.Link);
                Page.Value("forceremoveproject", new { projectlink = open.Link });
                Assert.DoesNotContain(open.Link, Page.Links());
                Assert.DoesNotContain(Page.Value("getsurveylist", new { manual_save = false }), s => (string)s["project_link"] == open.Link);
            }
        }
    }
}
