namespace Dorlerio.Core
{
    // BrainBeat: vendor 0x1221, header 'C'; IMHome: vendor 0x0DFE, header 'K'.
    public enum McuKind { BrainBeat, IMHome }
}
