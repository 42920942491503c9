// Stand-in for the ConfigurationManagerAttributes class mods ship: tags a setting; Jotunn syncs
// IsAdminOnly settings from the server, which here is the same process, so it is only recorded.
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly { get; set; }
}
