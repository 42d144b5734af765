namespace Eldenix.Core
{
    /// <summary>What an endpoint is published as; None is left out (nothing usable, or in no room).</summary>
    public enum EldenixKind
    {
        None,
        Light,
        Dimmer,
        Shade,
        Climate,
    }
}
