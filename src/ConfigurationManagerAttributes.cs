namespace SymeNix
{
    /// <summary>Tags a setting for the settings manager; Browsable = false hides it there.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
    }
}
