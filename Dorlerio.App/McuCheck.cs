namespace Dorlerio.App
{
    // What McuLicense.CheckAsync answers for a device serial.
    internal enum McuCheck { NotPaired, Paired, PairedUnverified, Stale }
}
