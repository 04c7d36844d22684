/*
 * LED colour and blink modes, each with Off as zero.
 */
namespace Matrox
{
    public enum LedColor
    {
        Off,
        Green,
        Red,
        Amber
    }

    public enum LedBlink
    {
        Off,
        Solid,
        Slow,
        Fast
    }
}
