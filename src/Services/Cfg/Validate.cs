namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;

using System.Collections.Specialized;
using System.Reflection;
using System.Text;
using Attributes;
using Extensions;
using static Extensions.StringCollectionExtension;

/// <summary>
/// Validation of settings. Includes checking for required settings, number limits, allowed values, settings defines, and paths.
/// </summary>
internal sealed class Validate
{
    private readonly SettingsService _settings;
    private readonly ILog _log = PluginContext.Log;

    /// <summary>
    /// Contains the numeric types that can be used in the NumericLimits attribute.
    /// </summary>
    private static readonly HashSet<Type> NumericTypes = new()
    {
        typeof(byte), typeof(sbyte),
        typeof(short), typeof(ushort),
        typeof(int), typeof(uint),
        typeof(long), typeof(ulong),
        typeof(float), typeof(double),
        typeof(decimal)
    };

    /// <param name="settings">The loaded plugin configuration to validate.</param>
    internal Validate(SettingsService settings) => _settings = settings;

    /// <summary>
    /// Checks the settings.
    /// </summary>
    /// <param name="error">Outputs the error messages.</param>
    /// <returns><c>true</c> if the settings are valid, <c>false</c> otherwise.</returns>
    public bool IsValidConfig(out string error)
    {
        _log.StartMethod();
        // Settings are logged through the log-safe view, so values marked Sensitive appear masked
        // even at debug level.
        _log.DebugInfo("Current settings:", BuildLogSafeView());

        var errorMessage = new StringBuilder();

        // Every check runs even after an earlier one fails, so the error lists all problems in the
        // order of these calls. A misused attribute throws out of this method instead of being
        // added to the list.
        if (!CheckAgentKey(out var agentKeyError)) errorMessage.Append(agentKeyError);
        if (!CheckRequiredSettings(out var requiredError)) errorMessage.Append(requiredError);
        if (!CheckNumericLimits(out var numericError)) errorMessage.Append(numericError);
        if (!CheckAllowedValues(out var allowedError)) errorMessage.Append(allowedError);
        if (!CheckSettingsDefines(out var definesError)) errorMessage.Append(definesError);
        if (!CheckPaths(out var pathsError)) errorMessage.Append(pathsError);

        error = errorMessage.ToString();

        var result = error.Length == 0;
        _log.FinishMethod();
        return result;
    }

    /// <summary>
    /// Checks the Agent key. The key is required on the main terminal only.
    /// </summary>
    /// <param name="error">Outputs the error message if the Agent key is invalid.</param>
    /// <returns><c>true</c> if the Agent key is present or not required, <c>false</c> otherwise.</returns>
    private bool CheckAgentKey(out string error)
    {
        error = string.Empty;

        // Only the main terminal needs the key, so other terminals pass with an empty error.
        if (!_settings.IsMainTerminal)
        {
            return true;
        }

        // This runs before the empty test, so a key that is stored but can't be decrypted gets its
        // own message and not the "empty" one. The log gets the English text, while the returned
        // error is the localized resource.
        if (_settings.AgentKeyUnreadable)
        {
            const string message = "Setting 'AgentKey' is encrypted and does not decrypt on this machine. Enter the key again as plain text in the terminal config named by 'AgentKey in the config files' above.";
            _log.DebugWarn(message);
            error = Resources.Language.AgentKeyUnreadable + Environment.NewLine;
            return false;
        }

        if (string.IsNullOrWhiteSpace(_settings.AgentKey))
        {
            const string message = "Required setting 'AgentKey' is empty. Check app.config.";
            _log.DebugWarn(message);
            error = message + Environment.NewLine;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks the required fields.
    /// </summary>
    /// <param name="error">Outputs the error messages.</param>
    /// <returns><c>true</c> if all required fields are valid, <c>false</c> otherwise.</returns>
    private bool CheckRequiredSettings(out string error)
    {
        var errorMessage = new StringBuilder();
        var isValid = true;

        foreach (var prop in typeof(SettingsService).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Only properties marked RequiredSetting are checked. Other properties are never
            // reported here, even when empty.
            if (prop.GetCustomAttribute<RequiredSettingAttribute>() is not { })
            {
                continue;
            }

            string? value = null;
            try
            {
                // A getter that throws, or a value that is not a string, leaves value null, and
                // the setting is reported as empty.
                value = prop.GetValue(_settings) as string;
            }
            catch
            {
            }

            // A value of only whitespace counts as empty.
            if (string.IsNullOrWhiteSpace(value))
            {
                var message = $"Required setting '{prop.Name}' is empty. Check app.config.";
                _log.DebugWarn(message);
                errorMessage.AppendLine(message);
                isValid = false;
            }
        }

        error = errorMessage.ToString();

        return isValid;
    }

    /// <summary>
    /// Checks the fields with a numeric limit.
    /// </summary>
    /// <param name="error">Outputs the error messages.</param>
    /// <returns><c>true</c> if all fields are within the limits, <c>false</c> otherwise.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the attribute is misused (applied to a non-numeric property).</exception>
    private bool CheckNumericLimits(out string error)
    {
        var errorMessage = new StringBuilder();
        var isValid = true;

        foreach (var prop in typeof(SettingsService).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (prop.GetCustomAttribute<NumericLimitsAttribute>() is not { } numericLimits)
            {
                continue;
            }

            // An attribute on the wrong type is a coding error, not a config error, so it is
            // thrown and not collected.
            if (!NumericTypes.Contains(prop.PropertyType))
            {
                throw new InvalidOperationException($"[NumericLimits] on '{prop.Name}' is not allowed: property type '{prop.PropertyType.Name}' is not numeric.");
            }

            double numericValue;
            try
            {
                // Every type in NumericTypes converts to double, so one pair of comparisons covers
                // all of them.
                numericValue = Convert.ToDouble(prop.GetValue(_settings));
            }
            catch
            {
                var message = $"Setting '{prop.Name}' could not be read for numeric validation.";
                _log.DebugWarn(message);
                errorMessage.AppendLine(message);
                isValid = false;
                continue;
            }

            // Both limits are inclusive: with [1, 10], both 1 and 10 pass and 11 fails.
            if (numericValue < numericLimits.MinValue || numericValue > numericLimits.MaxValue)
            {
                var message = $"Setting '{prop.Name}' value {numericValue} is out of allowed range [{numericLimits.MinValue}, {numericLimits.MaxValue}].";
                _log.DebugWarn(message);
                errorMessage.AppendLine(message);
                isValid = false;
            }
        }

        error = errorMessage.ToString();

        return isValid;
    }

    /// <summary>
    /// Checks the fields with allowed values.
    /// </summary>
    /// <param name="error">Outputs the error messages.</param>
    /// <returns><c>true</c> if all fields have an expected value, <c>false</c> otherwise.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the attribute is misused (applied to a non-string property).</exception>
    private bool CheckAllowedValues(out string error)
    {
        var errorMessage = new StringBuilder();
        var isValid = true;

        foreach (var prop in typeof(SettingsService).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (prop.GetCustomAttribute<AllowedValuesAttribute>() is not { } allowedValues)
            {
                continue;
            }

            if (prop.PropertyType != typeof(string))
            {
                throw new InvalidOperationException($"[AllowedValues] on '{prop.Name}' is not allowed: property type '{prop.PropertyType.Name}' is not string.");
            }

            string? value;
            try
            {
                // A getter that throws gives null, which then passes as empty.
                value = prop.GetValue(_settings) as string;
            }
            catch
            {
                value = null;
            }

            // Empty is not invalid.
            if (!string.IsNullOrEmpty(value) && Array.IndexOf(allowedValues.Values, value) < 0)
            {
                var message = $"Setting '{prop.Name}' value '{value}' is not one of: {string.Join(", ", allowedValues.Values)}.";
                _log.DebugWarn(message);
                errorMessage.AppendLine(message);
                isValid = false;
            }
        }

        error = errorMessage.ToString();

        return isValid;
    }

    /// <summary>
    /// Checks the fields with settings defines.
    /// </summary>
    /// <param name="error">Outputs the error messages.</param>
    /// <returns><c>true</c> if all fields are valid, <c>false</c> otherwise.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the attribute is misused (applied to a non-StringCollection property).</exception>
    private bool CheckSettingsDefines(out string error)
    {
        var errorMessage = new StringBuilder();
        var isValid = true;

        foreach (var prop in typeof(SettingsService).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (prop.GetCustomAttribute<SettingsDefinesAttribute>() is not { })
            {
                continue;
            }

            if (prop.PropertyType != typeof(StringCollection))
            {
                throw new InvalidOperationException($"[SettingsDefines] on '{prop.Name}' is not allowed: property type '{prop.PropertyType.Name}' is not StringCollection.");
            }

            // The parsed result is discarded; the call is made only for the exception it throws on
            // bad input. A null collection also throws here and is reported the same way.
            try
            {
                ((StringCollection)prop.GetValue(_settings)!).ParseSettingsDefines();
            }
            catch (Exception e)
            {
                // GetBaseException gives the innermost cause, so the message names the real parse
                // error and not a wrapper.
                var message = $"Setting '{prop.Name}' is invalid. {e.GetBaseException().Message}";
                _log.DebugWarn(message);
                errorMessage.AppendLine(message);
                isValid = false;
            }
        }

        error = errorMessage.ToString();

        return isValid;
    }

    /// <summary>
    /// Checks the fields with paths.
    /// </summary>
    /// <param name="error">Outputs the error messages.</param>
    /// <returns><c>true</c> if all fields are valid, <c>false</c> otherwise.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the attribute is misused (applied to a non-string property).</exception>
    private bool CheckPaths(out string error)
    {
        var errorMessage = new StringBuilder();
        var isValid = true;

        foreach (var prop in typeof(SettingsService).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (prop.GetCustomAttribute<PathSettingAttribute>() is not { })
            {
                continue;
            }

            if (prop.PropertyType != typeof(string))
            {
                throw new InvalidOperationException($"[PathSetting] on '{prop.Name}' is not allowed: property type '{prop.PropertyType.Name}' is not string.");
            }

            try
            {
                var path = (string)prop.GetValue(_settings)!;
                // An empty path is turned into an exception so it is reported through the same
                // catch as a malformed one. Unlike AllowedValues, empty is invalid here.
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new ArgumentException("The path is empty.");
                }

                // Only the path syntax is checked; the result is discarded. A relative path
                // resolves against the current directory, and the file or folder doesn't need to
                // exist.
                Path.GetFullPath(path);
            }
            catch (Exception e)
            {
                var message = $"Setting '{prop.Name}' is not a valid path. {e.GetBaseException().Message}";
                _log.DebugWarn(message);
                errorMessage.AppendLine(message);
                isValid = false;
            }
        }

        error = errorMessage.ToString();

        return isValid;
    }

    /// <summary>
    /// Builds the log-safe view of every setting. Sensitive settings are masked, so
    /// that the values can be logged at any level.
    /// </summary>
    internal Dictionary<string, object?> BuildLogSafeView()
    {
        var view = new Dictionary<string, object?>();

        // Every public property is included, not only the validated ones, so the log shows the
        // whole configuration.
        foreach (var prop in typeof(SettingsService).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            object? value;
            try
            {
                value = prop.GetValue(_settings);
            }
            catch
            {
                // A failing getter shows a placeholder instead of stopping the dump of the other
                // settings.
                value = "<unavailable>";
            }

            // Sensitive properties always show "***", even when null or unreadable, so the log
            // doesn't reveal whether they are set.
            view[prop.Name] = prop.GetCustomAttribute<SensitiveAttribute>() is not null ? "***" : value;
        }

        return view;
    }
}
