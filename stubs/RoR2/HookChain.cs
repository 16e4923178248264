// Stand-in for the game's generated hook layer: builds the chain that runs a hooked game method
// through its On.* subscribers (the last added outermost) around the method's own plain body.
using System;
using System.Linq;
using System.Linq.Expressions;

namespace RoR2
{
    internal static class HookChain
    {
        internal static TOrig Wrap<TOrig>(Delegate hooks, TOrig body) where TOrig : Delegate
        {
            if (hooks == null)
                return body;
            var invoke = typeof(TOrig).GetMethod("Invoke");
            foreach (Delegate hook in hooks.GetInvocationList())
            {
                ParameterExpression[] parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
                Expression call = Expression.Invoke(Expression.Constant(hook), new Expression[] { Expression.Constant(body) }.Concat(parameters));
                body = Expression.Lambda<TOrig>(call, parameters).Compile();
            }
            return body;
        }
    }
}
