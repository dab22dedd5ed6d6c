namespace OblaRo.Properties;

[System.Runtime.CompilerServices.CompilerGenerated()]
[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "18.10.0.0")]
sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
{
    public static Settings Default
    {
        get
        {
            return defaultInstance;
        }
    }
    public Settings()
    {
    }
    private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
}
