/*
 * Looks up a template helper's interop type by full name across the loaded assemblies and, if it
 * is found, caches reflection handles to its public static delegate fields, to a triggerable
 * interface's OnTrigger method and to a nested info type's Entity constructor. Initialize must run
 * first; until it has run, or when the type is absent, available stays false and every wrapper
 * returns a neutral default. Each wrapper reads its field's value at call time and casts it with
 * as, so a field that is missing, unset or of another delegate type also gives the default instead
 * of failing. TriggerTemplateSelf alone skips the delegates and calls OnTrigger directly through
 * reflection.
 */
using System;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.DsidesHelper {
    // Simple reflection-based interop to avoid hard dependency on AuspiciousTemplateSupport.
    internal static class AuspiciousTemplateInterop {
        /// <summary>
        /// Makes Initialize do its lookup at most once; a later call returns at once even if the
        /// first found nothing, so a type loaded afterwards is never picked up.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// Stays false until Initialize finds the interop type; every public wrapper checks it
        /// first.
        /// </summary>
        private static bool available = false;

        /// <summary>
        /// These hold the FieldInfo rather than the delegate, so a delegate assigned to the field
        /// after Initialize is still seen by the wrappers.
        /// </summary>
        private static FieldInfo customClarifyField;
        private static FieldInfo registerEntityField;
        private static FieldInfo triggerTemplateField;
        private static FieldInfo getTemplateLiftspeedField;
        private static FieldInfo getParentTemplateField;
        private static FieldInfo registerDashhitField;
        private static Type templateTriggerableInterfaceType;
        private static Type externInfoType;
        private static ConstructorInfo externInfoCtor;
        private static MethodInfo onTriggerMethod;

        public static void Initialize() {
            if (initialized) return;
            initialized = true;

            Type t = FindType("Celeste.Mod.auspicioushelper.iop.TemplateIop");
            if (t == null) {
                available = false;
                return;
            }
            available = true;

            customClarifyField = t.GetField("customClarify", BindingFlags.Static | BindingFlags.Public);
            registerEntityField = t.GetField("registerEntity", BindingFlags.Static | BindingFlags.Public);
            triggerTemplateField = t.GetField("triggerTemplate", BindingFlags.Static | BindingFlags.Public);
            getTemplateLiftspeedField = t.GetField("getTemplateLiftspeed", BindingFlags.Static | BindingFlags.Public);
            getParentTemplateField = t.GetField("getParentTemplate", BindingFlags.Static | BindingFlags.Public);
            registerDashhitField = t.GetField("registerDashhit", BindingFlags.Static | BindingFlags.Public);

            // Try to find ITemplateTriggerable and TemplateIopExp.ExternInfo
            templateTriggerableInterfaceType = FindType("Celeste.Mod.auspicioushelper.ITemplateTriggerable");
            // The null-conditional chain leaves externInfoType and externInfoCtor null when the
            // outer type is missing; NonPublic lets a non-public nested type still be found.
            externInfoType = FindType("Celeste.Mod.auspicioushelper.iop.TemplateIopExp")?.GetNestedType("ExternInfo", BindingFlags.Public | BindingFlags.NonPublic);
            externInfoCtor = externInfoType?.GetConstructor(new Type[] { typeof(Entity) });
            onTriggerMethod = templateTriggerableInterfaceType?.GetMethod("OnTrigger", BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// The loader is handed to the registrar under the given name; when the helper or the field
        /// is absent, the registration is silently dropped.
        /// </summary>
        public static void RegisterCustomClarify(string name, Func<Level, LevelData, Vector2, EntityData, Component> loader) {
            if (!available) return;
            var registrar = customClarifyField?.GetValue(null) as Action<string, Func<Level, LevelData, Vector2, EntityData, Component>>;
            if (registrar == null) return;
            registrar(name, loader);
        }

        public static void RegisterEntity(Entity template, Entity child) {
            if (!available) return;
            var reg = registerEntityField?.GetValue(null) as Action<Entity, Entity>;
            if (reg == null) return;
            reg(template, child);
        }

        public static void TriggerTemplate(Entity target, Entity source) {
            if (!available) return;
            var tr = triggerTemplateField?.GetValue(null) as Action<Entity, Entity>;
            if (tr == null) return;
            tr(target, source);
        }

        /// <summary>
        /// Fires a template directly: only when target implements the triggerable interface, source
        /// is wrapped in a new ExternInfo and passed to the target's OnTrigger. If the constructor
        /// was not found, only the first log line runs; any exception from construction or
        /// OnTrigger is logged and not rethrown.
        /// </summary>
        public static void TriggerTemplateSelf(Entity target, Entity source) {
            if (!available || target == null || source == null) return;
            if (templateTriggerableInterfaceType == null || onTriggerMethod == null) return;
            if (!templateTriggerableInterfaceType.IsInstanceOfType(target)) return;

            try {
                Logger.Log("DSH:CustomRefill", $"TriggerTemplateSelf called on template: {target?.GetType().Name}");
                var extern_instance = externInfoCtor?.Invoke(new object[] { source });
                if (extern_instance != null) {
                    Logger.Log("DSH:CustomRefill", "  Invoking OnTrigger...");
                    onTriggerMethod.Invoke(target, new object[] { extern_instance });
                    Logger.Log("DSH:CustomRefill", "  OnTrigger invoked");
                }
            } catch (Exception ex) {
                Logger.Log("DSH:CustomRefill", $"TriggerTemplateSelf error: {ex}");
            }
        }

        public static Vector2 GetTemplateLiftspeed(Entity entity) {
            if (!available) return Vector2.Zero;
            var getter = getTemplateLiftspeedField?.GetValue(null) as Func<Entity, Vector2>;
            if (getter == null) return Vector2.Zero;
            return getter(entity);
        }

        public static Entity GetParentTemplate(Entity entity) {
            if (!available) return null;
            var getter = getParentTemplateField?.GetValue(null) as Func<Entity, Entity>;
            if (getter == null) return null;
            return getter(entity);
        }

        /// <summary>
        /// NormalOverride is the result whenever the helper or its dash-hit delegate is
        /// unavailable.
        /// </summary>
        public static DashCollisionResults RegisterDashhit(Entity target, Player player, Vector2 dir) {
            if (!available) return DashCollisionResults.NormalOverride;
            var dh = registerDashhitField?.GetValue(null) as Func<Entity, Player, Vector2, DashCollisionResults>;
            if (dh == null) return DashCollisionResults.NormalOverride;
            return dh(target, player, dir);
        }

        // Try to find a type by full name across loaded assemblies.
        private static Type FindType(string name) {
            // Returns the first match in the order the assemblies are listed; GetType with false
            // returns null instead of throwing, so a missing type just ends in null.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                var t = asm.GetType(name, false);
                if (t != null) return t;
            }
            return null;
        }
    }
}
