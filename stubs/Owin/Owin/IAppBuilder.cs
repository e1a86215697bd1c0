// Stands in for Owin.IAppBuilder (Owin package): the builder handed to the WebApp.Start callback.
using System;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// Appends a stage to the pipeline; the factory receives the stage that follows it.
        /// </summary>
        IAppBuilder Use(Func<OwinMiddleware, OwinMiddleware> factory);
    }
}
