// Stand-in for the configuration manager's tag class (mods copy it into the global namespace): how a setting is shown.
using System;
using BepInEx.Configuration;

public sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
    public bool? IsAdminOnly;
    public int? Order;
    public bool? ReadOnly;
    public string Category;
    public string DispName;
    public Action<ConfigEntryBase> CustomDrawer;
    public bool? HideDefaultButton;
}
