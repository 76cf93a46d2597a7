/*
 * Finds the AgentKey setting in two config files, the plugin assembly's own .config and a file of
 * the same name in the terminal's configs directory, and rewrites any plain-text value as an
 * encrypted one. The static ProtectPlainKey builds an instance through ForPlugin and runs the
 * instance method. It reloads the given Settings only when a file was written, and it logs and
 * swallows any exception. Read and Write both open the file with OpenMappedExeConfiguration and
 * use the applicationSettings group and the section named after the Settings type. Write creates
 * the directory, group, section and setting when they are missing. Each file is written
 * separately, so one failed write does not undo or block the other.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;

using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Properties;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg
{
    /// <summary>
    /// Keeps AgentKey encrypted in the terminal's and the plugin's config files.
    /// </summary>
    internal sealed class AgentKeyConfig
    {
        internal const string SettingName = "AgentKey";
        /// <summary>
        /// The section is named after the full name of the Settings type, the same name
        /// ApplicationSettingsBase uses, so these reads and writes reach the values that Settings
        /// loads.
        /// </summary>
        private static readonly string SectionName = typeof(Settings).FullName;
        private const string GroupName = "applicationSettings";

        private readonly string _terminalConfigPath;
        private readonly string _pluginConfigPath;
        private readonly ILog _log = PluginContext.Log;

        internal AgentKeyConfig(string terminalConfigPath, string pluginConfigPath)
        {
            this._terminalConfigPath = terminalConfigPath;
            this._pluginConfigPath = pluginConfigPath;
        }

        internal string TerminalConfigPath => this._terminalConfigPath;
        internal string PluginConfigPath => this._pluginConfigPath;

        internal static AgentKeyConfig ForPlugin()
        {
            // For a plugin at Plugin.dll this gives Plugin.dll.config next to the assembly. The
            // terminal path keeps only the file name Plugin.dll.config and places it under the
            // configs directory.
            var appConfigPath = typeof(AgentKeyConfig).Assembly.Location + ".config";
            var terminalConfigPath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), Path.GetFileName(appConfigPath));
            return new AgentKeyConfig(terminalConfigPath, appConfigPath);
        }

        /// <summary>
        /// Encrypts a plain key and reloads the settings when a config file changed.
        /// </summary>
        internal static void ProtectPlainKey(Settings settings)
        {
            try
            {
                // Reload is skipped when nothing was written, so a key that is already encrypted
                // or absent causes no reload. Exceptions from Read, such as a malformed file,
                // propagate to this catch.
                if (ForPlugin().ProtectPlainKey())
                    settings.Reload();
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError("AgentKey was not encrypted", ex);
            }
        }

        /// <returns>true when at least one config file actually changed</returns>
        internal bool ProtectPlainKey()
        {
            this._log.StartMethod();

            var terminal = Read(this._terminalConfigPath);
            var plugin = Read(this._pluginConfigPath);
            this._log.DebugInfo("AgentKey in the config files", new
            {
                TerminalConfig = this._terminalConfigPath,
                TerminalValue = Kind(terminal),
                PluginConfig = this._pluginConfigPath,
                PluginValue = Kind(plugin)
            });

            var changed = false;
            // The terminal value takes precedence, and the plugin value is used only when the
            // terminal file lacks the setting. With terminal "ABC" and an encrypted plugin value,
            // both files get the encryption of "ABC". With terminal "" and plugin "ABC", the empty
            // string is not null, so it wins and is not plain, and the else branch encrypts only
            // the plugin file.
            var value = terminal ?? plugin;
            if (IsPlain(value))
            {
                var encrypted = AgentKeyProtector.Protect(value);
                // The |= operator, unlike ||, lets the second write run even after the first
                // succeeds, so both files receive the same ciphertext.
                changed |= this.TryWrite(this._terminalConfigPath, encrypted);
                changed |= this.TryWrite(this._pluginConfigPath, encrypted);
            }
            else if (IsPlain(plugin))
            {
                // This runs when the terminal value is encrypted or empty and the plugin file
                // still holds plain text; the terminal file is left untouched.
                changed |= this.TryWrite(this._pluginConfigPath, AgentKeyProtector.Protect(plugin));
            }

            this._log.FinishMethod();
            return changed;
        }

        private static bool IsPlain(string value) =>
            !string.IsNullOrWhiteSpace(value) && !AgentKeyProtector.IsProtected(value);

        /// <summary>
        /// Only one of four labels is logged, never the value itself.
        /// </summary>
        private static string Kind(string value)
        {
            if (value == null) return "absent";
            if (string.IsNullOrWhiteSpace(value)) return "empty";
            return AgentKeyProtector.IsProtected(value) ? "encrypted" : "plain";
        }

        /// <summary>
        /// Failures are caught per file, and false is returned, so changed counts only the writes
        /// that succeeded.
        /// </summary>
        private bool TryWrite(string path, string value)
        {
            try
            {
                Write(path, value);
                this._log.DebugInfo("AgentKey encrypted in", path);
                return true;
            }
            catch (Exception ex)
            {
                this._log.DebugWarn("AgentKey could not be written, the file keeps its old value", new { Path = path, Error = ex.GetBaseException().Message });
                return false;
            }
        }

        /// <summary>
        /// Returns null when the file, section or setting is missing. It returns an empty string
        /// when the setting exists without value XML, and Kind reports these two cases as "absent"
        /// and "empty".
        /// </summary>
        internal static string Read(string path)
        {
            if (!File.Exists(path))
                return null;

            var config = Open(path);
            var section = config.GetSection($"{GroupName}/{SectionName}") as ClientSettingsSection;
            var setting = section?.Settings.Get(SettingName);
            if (setting == null)
                return null;

            return setting.Value.ValueXml?.InnerText ?? string.Empty;
        }

        private static void Write(string path, string value)
        {
            // The directory must exist before Save can create a config file that is not there yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            var config = Open(path);
            var section = config.GetSection($"{GroupName}/{SectionName}") as ClientSettingsSection
                          ?? DeclareSection(config);

            var setting = section.Settings.Get(SettingName);
            if (setting == null)
            {
                setting = new SettingElement(SettingName, SettingsSerializeAs.String);
                section.Settings.Add(setting);
            }

            var document = new XmlDocument();
            var valueNode = document.CreateElement("value");
            valueNode.InnerText = value;
            setting.Value.ValueXml = valueNode;

            // Modified mode saves only what changed in the file.
            config.Save(ConfigurationSaveMode.Modified);
        }

        /// <summary>
        /// Declares the applicationSettings group and the settings section where the file lacks them.
        /// </summary>
        private static ClientSettingsSection DeclareSection(Configuration config)
        {
            var group = config.GetSectionGroup(GroupName);
            // An existing applicationSettings group is reused, and only the section is added to
            // it.
            if (group == null)
            {
                group = new ApplicationSettingsGroup();
                config.SectionGroups.Add(GroupName, group);
            }

            var section = new ClientSettingsSection();
            section.SectionInformation.RequirePermission = false;
            group.Sections.Add(SectionName, section);
            return section;
        }

        private static Configuration Open(string path) => ConfigurationManager.OpenMappedExeConfiguration(
            new ExeConfigurationFileMap { ExeConfigFilename = path },
            ConfigurationUserLevel.None);
    }
}
