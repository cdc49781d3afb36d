using System.Configuration;

namespace WaveMate.Properties
{
    internal sealed partial class Settings
    {
        public override void Save()
        {
            // Mono saves a setting that still holds its default as an empty value, so each is set.
            foreach (SettingsProperty property in Properties)
            {
                this[property.Name] = this[property.Name];
            }
            base.Save();
        }
    }
}
