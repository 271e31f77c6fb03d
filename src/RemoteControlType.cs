namespace RemoteControl
{
    /// <summary>
    /// The remote-control tool that a tunnel reaches: VNC, or RDP through RSM.
    /// </summary>
    public enum RemoteControlType
    {
        VNCPort,
        RDP
    }
}
