/*
 * Pairs an effect id with its localized label, looked up once when it is constructed.
 */
namespace MiriTro {
    internal sealed class ClickEffectChoice {
        internal readonly string Id;
        public string Label { get; private set; }
        internal ClickEffectChoice(string id) { Id = id; Label = DesktopSettingsText.Get("Effect_" + id); }
    }
}
