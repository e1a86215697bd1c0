// Stands in for the Use<T>, MapWhen and UseFileServer extension methods of Owin / Microsoft.Owin /
// Microsoft.Owin.StaticFiles.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.StaticFiles;

namespace Owin
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Appends a T constructed with (next, args...).
        /// </summary>
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args)
            where T : OwinMiddleware
        {
            return app.Use(next => (OwinMiddleware)Activator.CreateInstance(typeof(T), new object[] { next }.Concat(args).ToArray()));
        }

        /// <summary>
        /// Sends the requests matching the predicate to a branch built by configuration (which
        /// answers 404 at its end); the others go on down the main pipeline.
        /// </summary>
        public static IAppBuilder MapWhen(this IAppBuilder app, Func<IOwinContext, bool> predicate, Action<IAppBuilder> configuration)
        {
            var branchBuilder = new AppBuilder();
            configuration(branchBuilder);
            var branch = branchBuilder.Build();
            return app.Use(next => new MapWhenMiddleware(next, predicate, branch));
        }

        /// <summary>
        /// Serves GET and HEAD requests for files under options.FileSystem; the others go on.
        /// </summary>
        public static IAppBuilder UseFileServer(this IAppBuilder app, FileServerOptions options)
        {
            return app.Use(next => new FileServerMiddleware(next, options));
        }

        private sealed class MapWhenMiddleware : OwinMiddleware
        {
            private readonly Func<IOwinContext, bool> _predicate;
            private readonly OwinMiddleware _branch;

            public MapWhenMiddleware(OwinMiddleware next, Func<IOwinContext, bool> predicate, OwinMiddleware branch)
                : base(next)
            {
                _predicate = predicate;
                _branch = branch;
            }

            public override Task Invoke(IOwinContext context)
            {
                return _predicate(context) ? _branch.Invoke(context) : Next.Invoke(context);
            }
        }
    }
}
