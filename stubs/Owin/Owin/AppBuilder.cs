// Stands in for the app builder of Microsoft.Owin.Hosting: collects the stages and chains them.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    internal sealed class AppBuilder : IAppBuilder
    {
        private readonly List<Func<OwinMiddleware, OwinMiddleware>> _factories = new List<Func<OwinMiddleware, OwinMiddleware>>();

        public IAppBuilder Use(Func<OwinMiddleware, OwinMiddleware> factory)
        {
            _factories.Add(factory);
            return this;
        }

        /// <summary>
        /// Chains the stages in registration order; the last one is followed by a 404 answer.
        /// </summary>
        internal OwinMiddleware Build()
        {
            OwinMiddleware next = new NotFoundMiddleware();
            for (var i = _factories.Count - 1; i >= 0; i--)
            {
                next = _factories[i](next);
            }

            return next;
        }

        private sealed class NotFoundMiddleware : OwinMiddleware
        {
            public NotFoundMiddleware()
                : base(null)
            {
            }

            public override Task Invoke(IOwinContext context)
            {
                context.Response.StatusCode = 404;
                return Task.CompletedTask;
            }
        }
    }
}
