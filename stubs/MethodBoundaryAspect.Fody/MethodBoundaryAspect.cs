// Stand-in for the NuGet package MethodBoundaryAspect.Fody, which the registry here does not serve:
// only the members ObdeLor calls. The weaving is handed to AspectInjector: every method marked with an
// OnMethodBoundaryAspect runs its OnEntry first.
using AspectInjector.Broker;
using System;
using System.Reflection;

namespace MethodBoundaryAspect.Fody.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AllowChangingInputArgumentsAttribute : Attribute
    {
    }

    public class MethodExecutionArgs
    {
        public MethodBase Method { get; set; }
        public object[] Arguments { get; set; }
    }

    [Injection(typeof(BoundaryAspect), Inherited = true)]
    public abstract class OnMethodBoundaryAspect : Attribute
    {
        /// <summary>
        /// This stub offers only OnEntry; the public class also has OnExit and OnException.
        /// </summary>
        public virtual void OnEntry(MethodExecutionArgs arg)
        {
        }
    }

    [Aspect(Scope.Global)]
    public class BoundaryAspect
    {
        [Advice(Kind.Around)]
        public object Around([Argument(Source.Target)] Func<object[], object> target, [Argument(Source.Arguments)] object[] arguments,
            [Argument(Source.Metadata)] MethodBase method, [Argument(Source.Triggers)] Attribute[] triggers)
        {
            foreach (OnMethodBoundaryAspect trigger in triggers)
            {
                bool allowChanging = trigger.GetType().IsDefined(typeof(AllowChangingInputArgumentsAttribute), true);
                var arg = new MethodExecutionArgs { Method = method, Arguments = allowChanging ? arguments : (object[])arguments.Clone() };
                trigger.OnEntry(arg);
            }
            return target(arguments);
        }
    }
}
