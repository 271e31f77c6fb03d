namespace RemoteControl
{
    /// <summary>
    /// The RSM settings that the DARMConfig tool takes, each named as its option.
    /// </summary>
    public enum RSMConfigOptions
    {
        EnableSysTray,
        DisableWallpaper,
        AskForPermission,
        AskForPermissionDefault,
        EnableUserNotification,
        FullCtrlBypassUsrPerm,
        PermissionText,
        PermissionTimeout,
        Port
    }
}
