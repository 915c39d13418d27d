/*
 * Lists the named music choices AIZO and RainLove as enum values.
 */
namespace Celeste.Mod.AutoPlayAIZO
{
    public enum AutoPlayMusic
    {
        AIZO,
        RainLove
    }
}
