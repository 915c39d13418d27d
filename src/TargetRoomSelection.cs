/*
 * Records one chosen room by area SID, side and room name for settings.
 */
namespace Celeste.Mod.AutoPlayAIZO
{
    public sealed class TargetRoomSelection
    {
        public string SID { get; set; } = string.Empty;
        public AreaMode AreaMode { get; set; }
        public string Room { get; set; } = string.Empty;
    }
}
