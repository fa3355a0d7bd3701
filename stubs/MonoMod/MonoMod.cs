// Stand-in for MonoMod (RuntimeDetour and Cil) over Lib.Harmony, which does the patching for real:
// an ILHook applies its manipulator to the target's instructions as a Harmony transpiler; a Hook
// runs the hook method in place of the target, its orig delegate calling the original.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MonoMod.Cil
{
    public enum MoveType { Before, After }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public readonly MethodBase Method;
        internal readonly List<CodeInstruction> Instrs;
        internal ILContext(MethodBase method, IEnumerable<CodeInstruction> instructions) { Method = method; Instrs = instructions.ToList(); }
    }

    public class ILCursor
    {
        public ILContext Context { get; }
        public int Index { get; set; }
        public ILCursor(ILContext context) => Context = context;

        /// <summary>Moves to the next run of instructions that match the predicates in order.</summary>
        public bool TryGotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates)
        {
            var instrs = Context.Instrs;
            for (int i = Index; i + predicates.Length <= instrs.Count; i++)
                if (predicates.Select((p, j) => p(instrs[i + j])).All(m => m))
                {
                    Index = moveType == MoveType.After ? i + predicates.Length : i;
                    return true;
                }
            return false;
        }

        static readonly Dictionary<short, OpCode> opCodes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        public ILCursor Emit(Mono.Cecil.Cil.OpCode opCode)
        {
            Context.Instrs.Insert(Index++, new CodeInstruction(opCodes[opCode.Value]));
            return this;
        }

        public ILCursor EmitDelegate<T>(T callback) where T : Delegate
        {
            Context.Instrs.Insert(Index++, CodeInstruction.CallClosure(callback));
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCallOrCallvirt<T>(this CodeInstruction instr, string name)
            => (instr.opcode == OpCodes.Call || instr.opcode == OpCodes.Callvirt) && instr.operand is MethodBase m && m.DeclaringType == typeof(T) && m.Name == name;
    }
}

namespace MonoMod.RuntimeDetour
{
    using MonoMod.Cil;

    static class Patcher
    {
        internal static readonly Harmony harmony = new("stubs.monomod");
        internal static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new();
        internal static readonly Dictionary<MethodBase, (MethodInfo hook, Delegate orig)> hooks = new();
        [ThreadStatic] static HashSet<MethodBase> bypass;

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var context = new ILContext(original, instructions);
            manipulators[original](context);
            return context.Instrs;
        }

        static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if ((bypass ??= new()).Remove(__originalMethod)) return true;
            var (hook, orig) = hooks[__originalMethod];
            var args = new List<object> { orig };
            if (!__originalMethod.IsStatic) args.Add(__instance);
            args.AddRange(__args);
            __result = hook.Invoke(null, args.ToArray());
            return false;
        }

        static object CallOriginal(MethodBase target, object[] args)
        {
            (bypass ??= new()).Add(target);
            try
            {
                return target.IsStatic ? target.Invoke(null, args) : target.Invoke(args[0], args.Skip(1).ToArray());
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal static void ApplyIL(MethodBase target, ILContext.Manipulator manipulator)
        {
            manipulators[target] = manipulator;
            harmony.Patch(target, transpiler: new HarmonyMethod(typeof(Patcher).GetMethod(nameof(Transpiler), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        internal static void ApplyHook(MethodBase target, MethodInfo hook)
        {
            var origType = hook.GetParameters()[0].ParameterType;
            var parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var call = Expression.Call(typeof(Patcher).GetMethod(nameof(CallOriginal), BindingFlags.Static | BindingFlags.NonPublic),
                Expression.Constant(target, typeof(MethodBase)), Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            var returnType = origType.GetMethod("Invoke").ReturnType;
            Expression body = returnType == typeof(void) ? call : Expression.Convert(call, returnType);
            hooks[target] = (hook, Expression.Lambda(origType, body, parameters).Compile());
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(Patcher).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
        }
    }

    public class ILHook
    {
        public ILHook(MethodBase from, ILContext.Manipulator manipulator) => Patcher.ApplyIL(from, manipulator);
    }

    /// <summary>
    /// These detours cannot be undone: MonoMod's Hook and ILHook are disposable and remove their
    /// detour on Dispose, but these keep no handle to their Harmony patch.
    /// </summary>
    public class Hook
    {
        public Hook(MethodBase from, MethodInfo to) => Patcher.ApplyHook(from, to);
    }
}
