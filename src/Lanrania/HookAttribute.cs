using System;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Lanrania
{
    /// <summary>
    /// Marks a static method as a hook on the named method of a type. A method whose first
    /// parameter is an ILContext is an IL hook; any other takes the orig delegate first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal class HookAttribute : Attribute
    {
        private const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private readonly Type type;
        private readonly string methodName;

        internal HookAttribute(Type type, string methodName)
        {
            this.type = type;
            this.methodName = methodName;
        }

        /// <summary>
        /// Applies every hook of the given type.
        /// </summary>
        internal static void ScanAndApply(Type hooks)
        {
            foreach (var method in hooks.GetMethods(all))
            {
                var attribute = method.GetCustomAttribute<HookAttribute>();
                if (attribute == null)
                    continue;
                var target = attribute.type.GetMethod(attribute.methodName, all);
                var parameters = method.GetParameters();
                if (parameters.Length > 0 && parameters[0].ParameterType == typeof(ILContext))
                    new ILHook(target, (ILContext.Manipulator)Delegate.CreateDelegate(typeof(ILContext.Manipulator), method));
                else
                    new Hook(target, method);
            }
        }
    }
}
