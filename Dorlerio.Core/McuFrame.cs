namespace Dorlerio.Core
{
    /// <summary>
    /// One parsed firmware event (0x50 beat, 0x51 input, 0x52 state); McuProtocol.TryEvent fills it.
    /// </summary>
    public struct McuFrame
    {
        public byte Command;
        public int Counter, Flag, Magnitude, Zone;
    }
}
