/*
 * Module entry point that keeps a static Instance for settings access; Load initializes the
 * template interop, loads each feature's hooks and registers a template builder for the custom
 * refill, while Unload releases the same features' hooks, the template interop excepted.
 */
using System;

namespace Celeste.Mod.DsidesHelper {
    public class DsideshelperModule : EverestModule {
        public static DsideshelperModule Instance { get; private set; }

        public DsideshelperModule() {
            Instance = this;
        }

        public override Type SettingsType => typeof(DsideshelperSettings);
        /// <summary>
        /// Casts the base settings object to the type that SettingsType reports.
        /// </summary>
        public static DsideshelperSettings Settings => (DsideshelperSettings)Instance._Settings;

        public override void Load() {
            AuspiciousTemplateInterop.Initialize();
            GlobalCDashEnableController.Load();
            DashlessDreamBlock.Load();
            RefillCancel.Load();
            ShatteringCassetteController.Load();
            CustomRefill.Load();
            AuspiciousTemplateInterop.RegisterCustomClarify(
                "DsidesHelper/CustomRefill",
                (level, levelData, offset, entityData) => new CustomRefill(entityData, offset).CreateTemplateComponent()
            );
        }

        public override void Unload() {
            GlobalCDashEnableController.Unload();
            DashlessDreamBlock.Unload();
            RefillCancel.Unload();
            ShatteringCassetteController.Unload();
            CustomRefill.Unload();
        }
    }
}
