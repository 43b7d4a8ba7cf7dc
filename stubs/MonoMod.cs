// Stands in for MonoMod's Hook, handing on to Harmony: every call of the method runs the delegate
// instead, which gets first a delegate that calls the original
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour;

public sealed class Hook
{
    private static readonly Harmony harmony = new("MonoMod.RuntimeDetour");
    private static readonly Dictionary<MethodBase, (Delegate To, Delegate Original)> hooks = new();
    // Set by the delegate that calls the original, so that the call runs the method's own body
    [ThreadStatic] private static bool original;

    public Hook(MethodBase from, Delegate to)
    {
        var type = to.Method.GetParameters()[0].ParameterType;
        var args = type.GetMethod("Invoke")!.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
        var call = Expression.Block(
            Expression.Assign(Expression.Field(null, typeof(Hook).GetField(nameof(original), BindingFlags.NonPublic | BindingFlags.Static)!), Expression.Constant(true)),
            Expression.Call(args[0], (MethodInfo)from, args.Skip(1)));
        hooks[from] = (to, Expression.Lambda(type, call, args).Compile());
        harmony.Patch(from, new HarmonyMethod(typeof(Hook).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
    }

    private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
    {
        if (original)
        {
            original = false;
            return true;
        }
        var (to, call) = hooks[__originalMethod];
        to.DynamicInvoke([call, __instance, .. __args]);
        return false;
    }
}
