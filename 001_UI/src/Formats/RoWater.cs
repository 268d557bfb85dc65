/*
 * Water settings filled by Gnd's readers, with field initialisers as defaults.
 */
using EvneVik.Core;

namespace EvneVik.Formats
{
    public sealed class RoWater
    {
        public float Level;
        public int Type;
        public float WaveHeight = 0.2f, WaveSpeed = 2f, WavePitch = 50f;
        public int AnimSpeed = 3;
    }
}
