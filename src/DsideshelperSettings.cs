/*
 * Settings holding a rebindable key for charging the global charge-dash, defaulting to G.
 */
using Monocle;

namespace Celeste.Mod.DsidesHelper {
	public class DsideshelperSettings : EverestModuleSettings {
		[SettingName("Global CDash Hold Key")]
		[SettingSubText("The key/button used to charge the global superdash.")]
		[DefaultButtonBinding(0, Microsoft.Xna.Framework.Input.Keys.G)]
		public ButtonBinding GlobalCDashKey { get; set; } = new ButtonBinding(0, Microsoft.Xna.Framework.Input.Keys.G);
	}
}
