// Stand-in for MonoMod's IL hooks and mod interop, as the mod calls them. An ILHook runs its
// manipulator over the target method's IL through Harmony, so what the manipulator emits really
// runs in the target; Dispose takes it out. ModInterop binds [ModImportName] delegate fields to the
// static methods of the [ModExportName] class of that name among the loaded assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MonoMod.Cil
{
    public class ILLabel
    {
        internal Label? Label;
    }

    /// <summary>
    /// MonoMod's ILContext wraps the Cecil method body; here it holds the list of Harmony
    /// instructions that the transpiler is given.
    /// </summary>
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        internal readonly List<CodeInstruction> Instrs;
        internal readonly ILGenerator Generator;

        internal ILContext(List<CodeInstruction> instrs, ILGenerator generator)
        {
            Instrs = instrs;
            Generator = generator;
        }
    }

    public class ILCursor
    {
        private readonly ILContext context;
        private readonly List<ILLabel> pendingLabels = new List<ILLabel>();
        public int Index { get; set; }

        public ILCursor(ILContext context) { this.context = context; }

        public ILLabel DefineLabel() => new ILLabel { Label = context.Generator.DefineLabel() };

        /// <summary>Marks the instruction at the cursor, the one the next emit would go before.</summary>
        public void MarkLabel(ILLabel label)
        {
            if (Index < context.Instrs.Count) context.Instrs[Index].labels.Add(label.Label.Value);
            else pendingLabels.Add(label);
        }

        private void Insert(CodeInstruction instruction)
        {
            foreach (ILLabel label in pendingLabels) instruction.labels.Add(label.Label.Value);
            pendingLabels.Clear();
            context.Instrs.Insert(Index++, instruction);
        }

        private static OpCode Convert(Mono.Cecil.Cil.OpCode opcode) =>
            (OpCode)typeof(System.Reflection.Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
                .First(f => ((OpCode)f.GetValue(null)).Value == opcode.Value).GetValue(null);

        /// <summary>
        /// Only these three operand kinds can be emitted in this stub; MonoMod's cursor also takes
        /// other operands such as fields, methods and numbers, and can move with Goto and
        /// TryGotoNext.
        /// </summary>
        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode) { Insert(new CodeInstruction(Convert(opcode))); return this; }
        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode, Type type) { Insert(new CodeInstruction(Convert(opcode), type)); return this; }
        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode, ILLabel label) { Insert(new CodeInstruction(Convert(opcode), label.Label.Value)); return this; }

        /// <summary>Calls the delegate with the values on the stack, leaving its result.</summary>
        public int EmitDelegate<T>(T cb) where T : Delegate
        {
            int id = DelegateCalls.Register(cb);
            MethodInfo invoke = typeof(T).GetMethod("Invoke");
            Type[] parameters = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
            bool returns = invoke.ReturnType != typeof(void);
            // Helpers exist only for Func0 and Func1, so this stub can emit only delegates that
            // return a value and take no parameter or one; MonoMod's EmitDelegate accepts any
            // delegate.
            string name = (returns ? "Func" : "Action") + parameters.Length;
            Type[] generic = returns ? parameters.Append(invoke.ReturnType).ToArray() : parameters;
            MethodInfo helper = typeof(DelegateCalls).GetMethod(name);
            if (generic.Length > 0) helper = helper.MakeGenericMethod(generic);
            Insert(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_I4, id));
            Insert(new CodeInstruction(System.Reflection.Emit.OpCodes.Call, helper));
            return id;
        }
    }

    public static class DelegateCalls
    {
        private static readonly List<Delegate> delegates = new List<Delegate>();

        internal static int Register(Delegate d)
        {
            lock (delegates) { delegates.Add(d); return delegates.Count - 1; }
        }

        private static Delegate Get(int id) { lock (delegates) return delegates[id]; }

        public static TR Func0<TR>(int id) => ((Func<TR>)Get(id))();
        public static TR Func1<T1, TR>(T1 a, int id) => ((Func<T1, TR>)Get(id))(a);
    }
}

namespace MonoMod.RuntimeDetour
{
    using MonoMod.Cil;

    public class ILHook : IDisposable
    {
        private static readonly Harmony harmony = new Harmony("stand-in.monomod.ilhook");
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> manipulators = new Dictionary<MethodBase, List<ILContext.Manipulator>>();
        private readonly MethodBase method;
        private readonly ILContext.Manipulator manipulator;

        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            method = from;
            this.manipulator = manipulator;
            if (!manipulators.TryGetValue(from, out List<ILContext.Manipulator> list)) manipulators[from] = list = new List<ILContext.Manipulator>();
            list.Add(manipulator);
            Repatch(from);
        }

        private static void Repatch(MethodBase method)
        {
            MethodInfo transpiler = typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static);
            harmony.Unpatch(method, transpiler);
            if (manipulators.TryGetValue(method, out List<ILContext.Manipulator> list) && list.Count > 0)
                harmony.Patch(method, transpiler: new HarmonyMethod(transpiler));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            List<CodeInstruction> instrs = instructions.ToList();
            if (manipulators.TryGetValue(original, out List<ILContext.Manipulator> list))
                foreach (ILContext.Manipulator m in list.ToList()) m(new ILContext(instrs, generator));
            return instrs;
        }

        public void Dispose()
        {
            if (manipulators.TryGetValue(method, out List<ILContext.Manipulator> list) && list.Remove(manipulator)) Repatch(method);
        }
    }
}

namespace MonoMod.ModInterop
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ModImportNameAttribute : Attribute
    {
        public string Name;
        public ModImportNameAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModExportNameAttribute : Attribute
    {
        public string Name;
        public ModExportNameAttribute(string name) { Name = name; }
    }

    public static class ModInteropManager
    {
        /// <summary>Binds each static delegate field of an import class to the export of the same name, where one is loaded.</summary>
        public static void ModInterop(this Type type)
        {
            ModImportNameAttribute import = type.GetCustomAttribute<ModImportNameAttribute>();
            if (import == null) return;
            // Exports are found here by scanning every loaded assembly for the attribute. In
            // MonoMod, an exporting type is registered only when that type is itself passed to
            // ModInterop.
            Type export = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => t.GetCustomAttribute<ModExportNameAttribute>()?.Name == import.Name);
            if (export == null) return;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (!typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                MethodInfo method = export.GetMethod(field.Name, BindingFlags.Public | BindingFlags.Static);
                if (method != null) field.SetValue(null, Delegate.CreateDelegate(field.FieldType, method, false));
            }
        }
    }
}
