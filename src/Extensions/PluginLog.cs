/*
 * Logging helpers on ILog that prefix each message with the caller's file name, line number and
 * member name, filled in at the call site through caller-info attributes. Optional data objects
 * are appended as indented JSON, with enums written as names, reference loops skipped and a
 * PersonalDataContractResolver deciding how properties are serialized. Every public method builds
 * a base message and a content string and hands both to LogMessage with the matching ILog method;
 * the Debug-named methods write at Info, Warn or Error level, not a separate debug level.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.CompilerServices;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Serialization;

    internal static class PluginLog
    {
        /// <summary>
        /// Shared by every call; the contract resolver controls which property values end up in the
        /// log.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings
                                                                                 {
                                                                                     ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                                                                                     Formatting = Formatting.Indented,
                                                                                     ContractResolver = new PersonalDataContractResolver(),
                                                                                     Converters = new List<JsonConverter> { new StringEnumConverter() }
                                                                                 };

        public static void StartMethod(this ILog log, [CallerMemberName] string functionName = "",
                       [CallerLineNumber] long lineNumber = default,
                       [CallerFilePath] string filename = "")
        {
            DebugInfo(log, "Start", null, functionName, lineNumber, filename);
        }
        
        public static void FinishMethod(this ILog log, [CallerMemberName] string functionName = "",
                       [CallerLineNumber] long lineNumber = default,
                       [CallerFilePath] string filename = "")
        {
            DebugInfo(log, "Finish", null, functionName, lineNumber, filename);
        }

        public static void DebugInfo(this ILog log, string text = "", object data = null,
                                     [CallerMemberName] string functionName = "",
                                     [CallerLineNumber] long lineNumber = default,
                                     [CallerFilePath] string filename = "")
        {
            // With no data, Serialize returns an empty string, so the content ends in a bare
            // colon, for example "Saved:".
            LogMessage(BaseMessage(functionName, lineNumber, filename), $"{text}:{Serialize(data)}", log.Info);
        }

        public static void DebugWarn(this ILog log, string text = "", object data = null,
                                     [CallerMemberName] string functionName = "",
                                     [CallerLineNumber] long lineNumber = default,
                                     [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), $"{text}:{Serialize(data)}", log.Warn);
        }

        /// <summary>
        /// Writes the exception message, the message of only the first inner exception when
        /// present, and the stack trace, each separated by a newline.
        /// </summary>
        public static void DebugError(this ILog log, string text, Exception ex,
            [CallerMemberName] string functionName = "",
            [CallerLineNumber] long lineNumber = default,
            [CallerFilePath] string filename = "")
        {
            LogMessage(
                BaseMessage(functionName, lineNumber, filename),
                $"{text}: ERROR: {ex.Message}{Environment.NewLine}{ex.InnerException?.Message}{Environment.NewLine} StackTrace: {ex?.StackTrace}",
                log.Error);
        }
        /// <summary>
        /// A call passing a string and an Exception binds to the overload above, since Exception is
        /// more specific than object. Here the text appears both before and after "ERROR:",
        /// followed by the serialized data.
        /// </summary>
        public static void DebugError(this ILog log, string errorText = "", object data = null,
            [CallerMemberName] string functionName = "",
                                     [CallerLineNumber] long lineNumber = default,
                                     [CallerFilePath] string filename = "")
        {
            LogMessage(
                BaseMessage(functionName, lineNumber, filename),
                $"{errorText}: ERROR: {errorText}:{Serialize(data)}",
                log.Error);
        }

        private static string Serialize(object data)
        {
            if (data == null)
            {
                return string.Empty;
            }

            // The leading newline puts the JSON block on its own lines below the header.
            return "\n" + JsonConvert.SerializeObject(data, _jsonSerializerSettings);
        }

        private static void LogMessage(string baseMessage, string content, Action<string> logMethod)
        {
            // A null log method drops the message without an error.
            logMethod?.Invoke(baseMessage + " :: " + content);
        }

        private static string BaseMessage(string functionName, long lineNumber, string filename)
        {
            // Only the file name is kept from the full path captured at the call site.
            return $"(File: {Path.GetFileName(filename)}, line: {lineNumber}), Function :: {functionName}";
        }
    }
}
