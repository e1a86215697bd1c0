/*
 * Hosts the application through the Visual Basic single-instance Windows Forms framework, which
 * raises Startup before it calls OnCreateMainForm and raises Shutdown on exit. Startup initializes
 * the embedded Chromium browser, builds the Autofac container, creates the app folders, migrates
 * data left in an older versioned home subfolder, turns on tracing and starts the local web
 * server. The main form is then resolved from that container. Shutdown disposes the web server and
 * the container, then shuts Chromium down.
 */
using System;
using System.IO;
using System.IO.Compression;
using Autofac;
using CAPIDesktop.Cgi;
using CAPIDesktop.Cordova;
using CAPIDesktop.Forms;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Storage;
using CAPIDesktop.Tasks;
using CAPIDesktop.Utils;
using CefSharp;
using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.VisualBasic.FileIO;
using FileIO = Microsoft.VisualBasic.FileIO.FileSystem;

namespace CAPIDesktop
{
    public class ProgramApplicationServices : WindowsFormsApplicationBase
    {
        /// <summary>
        /// Created in AppStartup and disposed in AppShutdown; it stays null if startup fails before
        /// that step.
        /// </summary>
        private IDisposable localWebServer;
        /// <summary>
        /// Built once in BootstrapDependencies; disposing it in AppShutdown also disposes the
        /// disposable instances it created.
        /// </summary>
        private IContainer container;

        public ProgramApplicationServices()
        {
            // With IsSingleInstance set, launching the program again raises StartupNextInstance in
            // this process, and the new process exits.
            IsSingleInstance = true;
            Startup += AppStartup;
            StartupNextInstance += AppStartupNextInstance;
            Shutdown += AppShutdown;
        }

        private void AppStartup(object sender, StartupEventArgs e)
        {
            Cef.EnableHighDPISupport();
            // Automatic shutdown on exit is off because AppShutdown calls Cef.Shutdown itself,
            // after the web server and container are released.
            CefSharpSettings.ShutdownOnExit = false;
            CefSharpSettings.WcfEnabled = false;
            CefSharpSettings.LegacyJavascriptBindingEnabled = true;
            // Chromium must be initialized before any browser control exists; the main form is
            // resolved only later, in OnCreateMainForm.
            Cef.Initialize();

            BootstrapDependencies();
            var context = container.Resolve<IContext>();
            var capiDal = container.Resolve<ICapiDal>();
            var studyDal = container.Resolve<IStudyDal>();
            CreateFolders(context);
            MigrateFiles(context, capiDal, studyDal);
            // Tracing starts only after migration, so nothing logged before this point reaches the
            // log file; until Init runs, Serilog's default logger discards events.
            CapiTrace.Init(context);
            localWebServer = new LocalWebServer(context, studyDal);
            CapiTrace.WriteInfo("Initializing.");
            CapiTrace.WriteInfo($"App Version: {context.AppVersion}");
            CapiTrace.WriteInfo($"DeviceId: {context.Settings.DeviceId}");
            CapiTrace.WriteInfo($"DeviceOs: {context.OSName} - {context.OSVersion}");
        }

        protected override void OnCreateMainForm()
        {
            // Runs after the Startup handler, so the container already exists; MainForm is a
            // singleton, so every component that resolves it gets this same instance.
            MainForm = container.Resolve<MainForm>();
        }

        private void AppShutdown(object sender, EventArgs e)
        {
            localWebServer?.Dispose();
            container?.Dispose();
            Cef.Shutdown();
        }

        private void AppStartupNextInstance(object sender, StartupNextInstanceEventArgs e)
        {
            e.BringToForeground = true;
        }

        /// <summary>
        /// Types registered without SingleInstance get a fresh instance on every resolve. The
        /// singletons (data access, main form, bridge, context, paths and location providers) share
        /// one instance, so state such as Context's cached settings lasts for the whole run. Task
        /// types registered without As are resolved by their concrete type.
        /// </summary>
        private void BootstrapDependencies()
        {
            var builder = new ContainerBuilder();
            builder.RegisterType<CapiDalMigrator>().As<IDalMigrator>();
            builder.RegisterType<StudyDal>().As<IStudyDal>();
            builder.RegisterType<CapiDal>().As<ICapiDal>().SingleInstance();

            // Tasks
            builder.RegisterType<TaskGenerator>().As<ITaskGenerator>();
            builder.RegisterType<LoadProjectTask>();
            builder.RegisterType<ProjectUpCheckTask>();
            builder.RegisterType<ProjectPasswordTask>();
            builder.RegisterType<ProjectTasks>().As<IProjectTasks>();
            builder.RegisterType<SettingsTasks>().As<ISettingsTasks>();
            builder.RegisterType<SyncStudyTask>();
            builder.RegisterType<SurveyListTask>();
            builder.RegisterType<StudyTasks>().As<IStudyTasks>();

            builder.RegisterType<Base64UrlTextEncoder>().As<ITextEncoder>();
            builder.RegisterType<RestHandler>().As<IRestHandler>();

            // Forms
            builder.RegisterType<MainForm>().SingleInstance();

            builder.RegisterType<CapiBridge>().As<ICapiBridge>().SingleInstance();
            builder.RegisterType<Context>().As<IContext>().SingleInstance();
            builder.RegisterType<PathsProvider>().As<IProvidePaths>().SingleInstance();
            builder.RegisterType<GeoLocationProvider>().As<IGeoLocationProvider>().SingleInstance();
            builder.RegisterType<UrlValidator>().As<IUrlValidator>();

            container = builder.Build();
        }

        private void CreateFolders(IContext context)
        {
            Directory.CreateDirectory(context.PathsProvider.HomeDirectory);
            Directory.CreateDirectory(context.PathsProvider.CacheDirectory);
            Directory.CreateDirectory(context.PathsProvider.FilesDirectory).CreateSubdirectory("projects");
            Directory.CreateDirectory(context.PathsProvider.DatabaseDirectory);
        }

        /// <summary>
        /// Runs only when the old versioned subfolder exists under the home directory. It copies
        /// that folder's database and files folders over the current ones, overwriting matches, and
        /// updates the stored paths of studies whose admin database is found. It then archives the
        /// old folder to a zip and deletes it. The data calls block on async methods because this
        /// runs inside the synchronous Startup handler.
        /// </summary>
        private void MigrateFiles(IContext context, ICapiDal capiDal, IStudyDal studyDal)
        {
            string oldHomeDirectory = Path.Combine(context.PathsProvider.HomeDirectory, "0.9.0");
            DirectoryInfo oldFolder = new DirectoryInfo(oldHomeDirectory);

            if (oldFolder.Exists)
            {
                // Move old files forward
                FileIO.CopyDirectory(context.PathsProvider.GetDatabaseDirectory(oldHomeDirectory),
                    context.PathsProvider.DatabaseDirectory, overwrite: true);
                FileIO.CopyDirectory(context.PathsProvider.GetFilesDirectory(oldHomeDirectory),
                    context.PathsProvider.FilesDirectory, overwrite: true);

                // Migrate studies
                var studies = capiDal.GetStudiesAsync(context).GetAwaiter().GetResult();
                foreach (var study in studies)
                {
                    // A study counts as moved when its LocalPath holds admin\<StudyName>.sqlite;
                    // for a study named Demo that is LocalPath\admin\Demo.sqlite.
                    string testFile = Path.Combine(study.LocalPath, "admin", study.StudyName + ".sqlite");
                    if (File.Exists(testFile))
                    {
                        // Study is in new location.
                        studyDal.UpdateStudyPathAsync(study).GetAwaiter().GetResult();
                    }
                }

                string filesFolder = Path.Combine(context.PathsProvider.HomeDirectory, "old_files");
                Directory.CreateDirectory(filesFolder);
                // With the old folder named 0.9.0, this gives old_files\0.9.0.zip under the home
                // directory.
                var filename = Path.Combine(filesFolder, oldFolder.Name) + ".zip";
                if (File.Exists(filename))
                {
                    // An existing archive with the same name goes to the Recycle Bin. If the user
                    // cancels that, an exception is thrown and the old folder is kept.
                    FileIO.DeleteFile(filename, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
                }
                // The zip is written before the folder is deleted, so the old data survives in the
                // archive; includeBaseDirectory places every entry under the folder's own name.
                ZipFile.CreateFromDirectory(oldHomeDirectory, filename, CompressionLevel.Optimal, includeBaseDirectory: true);
                oldFolder.Delete(recursive: true);
            }
        }
    }
}
