using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autofac;
using CAPIDesktop;
using CAPIDesktop.Interfaces;
using Xunit;

namespace CAPI.Tests
{
    public class LifeCycleTests
    {
        [Fact]
        public void OldFolderWithAStudyIsMigrated()
        {
            // The old database is the app's own with one study more; the study's files hold its admin sqlite.
            var paths = DesktopApp.Context.PathsProvider;
            var project = Guid.NewGuid().ToString("n");
            var old = Path.Combine(paths.HomeDirectory, "0.9.0");
            var oldDb = Path.Combine(Directory.CreateDirectory(Path.Combine(old, "database")).FullName, "capi_desktop.sqlite");
            File.Copy(Path.Combine(paths.DatabaseDirectory, "capi_desktop.sqlite"), oldDb);
            Sql(oldDb, "INSERT INTO `studies` (`id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync`, `should_apply_changes`) VALUES (@p0, @p0, @p0, @p0, @p1, 0, 0);", project, "s1");
            var oldAdmin = Directory.CreateDirectory(Path.Combine(old, "files", "projects", project, "s1", "admin")).FullName;
            Sql(Path.Combine(oldAdmin, "s1.sqlite"), "CREATE TABLE `s1_info` (`study_path` TEXT); CREATE TABLE `s1_data1` (`sys_RespStatus` INTEGER, `sys_EndTimeStamp` INTEGER); INSERT INTO `s1_info` VALUES (@p0);", "C:/old/");
            var capiDal = DesktopApp.Container.Resolve<ICapiDal>();
            try
            {
                DesktopApp.Call(new ProgramApplicationServices(), "MigrateFiles", DesktopApp.Context, capiDal, DesktopApp.Container.Resolve<IStudyDal>());
                var admin = Path.Combine(paths.FilesDirectory, "projects", project, "s1", "admin");
                Assert.Equal(admin + "/", Sql(Path.Combine(admin, "s1.sqlite"), "SELECT `study_path` FROM `s1_info`;"));
                Assert.True(File.Exists(Path.Combine(paths.HomeDirectory, "old_files", "0.9.0.zip")));
                Assert.False(Directory.Exists(old));
            }
            finally
            {
                capiDal.DeleteStudyAsync(project).Wait();
                Directory.Delete(Path.Combine(paths.FilesDirectory, "projects", project), true);
                Directory.Delete(Path.Combine(paths.HomeDirectory, "old_files"), true);
            }
        }

        [Fact]
        public void MinimiseThenRestoreSendsPauseThenResume()
        {
            // Under Mono, setting WindowState back to Normal raises no SizeChanged; Activate restores
            // through the window manager as a click on the task bar does. Right after the first show the
            // window manager may not act on a minimise yet, so it is asked again until it does.
            var form = DesktopApp.MainForm;
            Assert.True(Programs.WaitFor(() => form.IsHandleCreated && (bool)form.Invoke(new Func<bool>(() => form.Visible))));
            var seen = DesktopApp.Scripts.Count;
            Func<string[]> sent = () => { lock (DesktopApp.Scripts) return DesktopApp.Scripts.Skip(seen).Where(s => s.EndsWith("App();")).ToArray(); };
            Assert.True(Programs.WaitFor(() =>
            {
                form.Invoke(new MethodInvoker(() => form.WindowState = FormWindowState.Minimized));
                return sent().Length == 1;
            }), "No PauseApp: is a window manager running?");
            form.Invoke(new MethodInvoker(form.Activate));
            Assert.True(Programs.WaitFor(() => sent().Length == 2));
            Assert.Equal(new[] { "PauseApp();", "ResumeApp();" }, sent());
        }

        private static object Sql(string database, string sql, params object[] values)
        {
            using (var connection = new SQLiteConnection($"Data Source={database}").OpenAndReturn())
            using (var command = new SQLiteCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                return command.ExecuteScalar();
            }
        }
    }
}
