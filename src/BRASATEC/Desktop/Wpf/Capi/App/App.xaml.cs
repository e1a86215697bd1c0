using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Prism.DryIoc;
using Prism.Ioc;
using BRASATEC.Desktop.Wpf.Capi.App.Cgi;
using BRASATEC.Desktop.Wpf.Capi.App.Cordova;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using BRASATEC.Desktop.Wpf.Capi.App.Storage;
using BRASATEC.Desktop.Wpf.Capi.App.Tasks;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;
using BRASATEC.Web.CapiServices.Abstractions;

namespace BRASATEC.Desktop.Wpf.Capi.App {
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class App : PrismApplication {
        private LocalWebServer _localWebServer;

        public App() {
            void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
                var caption = "Application Error";
                var message = "A critical error has occurred and we have to shut down.";

                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Valletec Software");
                Directory.CreateDirectory(directory);
                var crashLogFileName = Path.Combine(directory, "OfflineSurveysCrash.log");

                if (File.Exists(crashLogFileName)) {
                    File.Delete(crashLogFileName);
                }

                using (var writer = new StreamWriter(crashLogFileName)) {
                    writer.WriteLine("Offline Surveys Crash Info");
                    writer.WriteLine();
                    writer.WriteLine(string.Format("App Version: {0}", Assembly.GetEntryAssembly().GetName().Version));
                    writer.WriteLine();
                    writer.WriteLine(e.Exception.ToString());
                }

                MessageBox.Show(message, caption);
            }

            DispatcherUnhandledException += OnDispatcherUnhandledException;

            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        }

        [STAThread]
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "10.0.3.0")]
        public static void Main() {
            var splash = new SplashScreen("resources/splashimage.png");
            splash.Show(true);

            var application = new App();
            application.Run();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry) {
            containerRegistry.Register<IDalMigrator, CapiDalMigrator>();
            containerRegistry.Register<IStudyDal, StudyDal>();
            containerRegistry.Register<ITaskGenerator, TaskGenerator>();
            containerRegistry.Register<LoadProjectTask>();
            containerRegistry.Register<ProjectUpCheckTask>();
            containerRegistry.Register<ProjectPasswordTask>();
            containerRegistry.Register<IProjectTasks, ProjectTasks>();
            containerRegistry.Register<ISettingsTasks, SettingsTasks>();
            containerRegistry.Register<SyncStudyTask>();
            containerRegistry.Register<SurveyListTask>();
            containerRegistry.Register<IStudyTasks, StudyTasks>();
            containerRegistry.Register<ITextEncoder, Base64UrlTextEncoder>();
            containerRegistry.Register<IRestHandler, RestHandler>();
            containerRegistry.Register<IUrlValidator, UrlValidator>();
            containerRegistry.RegisterSingleton<ICapiDal, CapiDal>();
            containerRegistry.RegisterSingleton<ICapiBridge, CapiBridge>();
            containerRegistry.RegisterSingleton<IContext, Context>();
            containerRegistry.RegisterSingleton<IProvidePaths, PathsProvider>();
        }

        protected override Window CreateShell() {
            return Container.Resolve<MainWindow>();
        }

        protected override void OnInitialized() {
            string GetRelativePath(string basePath, string fullPath) {
                var baseUri = new Uri(AppendDirectorySeparatorChar(basePath));
                var fullUri = new Uri(fullPath);

                return Uri.UnescapeDataString(
                    baseUri.MakeRelativeUri(fullUri).ToString().Replace('/', Path.DirectorySeparatorChar));
            }

            string AppendDirectorySeparatorChar(string path) {
                return path.EndsWith(Path.DirectorySeparatorChar.ToString())
                    ? path
                    : path + Path.DirectorySeparatorChar;
            }

            void CopyDirectory(string sourceDir, string destinationDir) {
                Directory.CreateDirectory(destinationDir);

                foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories)) {
                    var relativePath = GetRelativePath(sourceDir, file);
                    var destinationFile = Path.Combine(destinationDir, relativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                    File.Copy(file, destinationFile, true);
                }
            }

            base.OnInitialized();

            var context = Container.Resolve<IContext>();
            var capiDal = Container.Resolve<ICapiDal>();
            var studyDal = Container.Resolve<IStudyDal>();

            void PrepareDirectories() {
                Directory.CreateDirectory(context.PathsProvider.HomeDirectory);
                Directory.CreateDirectory(context.PathsProvider.CacheDirectory);
                Directory.CreateDirectory(context.PathsProvider.FilesDirectory).CreateSubdirectory("projects");
                Directory.CreateDirectory(context.PathsProvider.DatabaseDirectory);
            }

            void MigrateFiles() {
                var oldHomeDir = Path.Combine(context.PathsProvider.HomeDirectory, "0.9.0");
                var oldHomeDirInfo = new DirectoryInfo(oldHomeDir);

                if (!oldHomeDirInfo.Exists) {
                    return;
                }

                CopyDirectory(context.PathsProvider.GetDatabaseDirectory(oldHomeDir),
                    context.PathsProvider.DatabaseDirectory);
                CopyDirectory(context.PathsProvider.GetFilesDirectory(oldHomeDir), context.PathsProvider.FilesDirectory);

                var studies = capiDal.GetStudiesAsync(context).GetAwaiter().GetResult();

                foreach (var study in studies) {
                    var oldSqlitePath = Path.Combine(study.LocalPath, "admin",
                        study.StudyName + ".sqlite");

                    if (File.Exists(oldSqlitePath)) {
                        studyDal.UpdateStudyPathAsync(study).GetAwaiter().GetResult();
                    }
                }

                var oldFilesDir = Path.Combine(context.PathsProvider.HomeDirectory, "old_files");
                Directory.CreateDirectory(oldFilesDir);
                var zipFileName = Path.Combine(oldFilesDir, oldHomeDirInfo.Name) + ".zip";

                if (File.Exists(zipFileName)) {
                    File.Delete(zipFileName);
                }

                System.IO.Compression.ZipFile.CreateFromDirectory(oldHomeDir, zipFileName,
                    System.IO.Compression.CompressionLevel.Optimal, true);

                oldHomeDirInfo.Delete(true);
            }

            void InitializeLogging() {
                CapiTrace.Init(context);
                CapiTrace.WriteInfo("Initializing.");
                CapiTrace.WriteInfo("App Version: " + context.AppVersion);
                CapiTrace.WriteInfo("DeviceId: " + context.Settings.DeviceId);
                CapiTrace.WriteInfo("DeviceOs: " + context.OSName + " - " + context.OSVersion);
            }

            void StartLocalWebServer() {
                _localWebServer = new LocalWebServer(context, studyDal);
            }

            PrepareDirectories();
            MigrateFiles();
            InitializeLogging();
            StartLocalWebServer();
        }

        protected override void OnExit(ExitEventArgs e) {
            _localWebServer?.Dispose();
            base.OnExit(e);
        }
    }
}
