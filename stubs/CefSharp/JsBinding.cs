// Stand-in for CefSharp (the Chromium browser is a renderer, not rebuilt here): an object
// registered for the page, whose public methods are called by name with JSON arguments.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CefSharp
{
    internal class JsBinding
    {
        private readonly object target;
        private readonly bool camelCaseNames;

        public JsBinding(object target, BindingOptions options)
        {
            this.target = target;
            camelCaseNames = options != null && options.CamelCaseJavascriptNames;
        }

        /// <summary>
        /// Calls the public method with this page-side name and argument count, awaiting it when
        /// it returns a Task. Returns the result, or null for void and plain Task methods.
        /// </summary>
        public async Task<object> CallAsync(string methodName, JArray arguments)
        {
            var method = target.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => !m.IsGenericMethodDefinition
                    && PageName(m.Name) == methodName
                    && m.GetParameters().Length == arguments.Count);
            if (method == null)
            {
                throw new MissingMethodException(
                    $"no public method '{methodName}' taking {arguments.Count} argument(s)");
            }

            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                try
                {
                    values[i] = arguments[i].ToObject(parameters[i].ParameterType);
                }
                catch (Exception e)
                {
                    throw new ArgumentException(
                        $"argument {i + 1} cannot be converted to {parameters[i].ParameterType.Name}: {e.Message}");
                }
            }

            object result;
            try
            {
                result = method.Invoke(target, values);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }

            if (result is Task task)
            {
                await task.ConfigureAwait(false);
                var returnType = method.ReturnType;
                if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    return returnType.GetProperty("Result").GetValue(task);
                }
                return null;
            }
            return result;
        }

        private string PageName(string name)
        {
            return camelCaseNames ? char.ToLowerInvariant(name[0]) + name.Substring(1) : name;
        }
    }
}
