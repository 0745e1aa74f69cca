using System.Collections.Generic;

namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// The dictionary is a plain property: replacing it or changing its entries raises no
    /// notification and no save.
    /// </summary>
    public class ScriptsConfiguration : ConfigurationBase
    {
        public Dictionary<string, bool> PreinstalledScriptStates { get; set; } = new();
    }
}
