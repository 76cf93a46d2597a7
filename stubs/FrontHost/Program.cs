// Part of the stand-in of the POS host program (FrontHost): its command line,
// `mono FrontHost.exe --plugin PLUGIN.dll --data FOLDER [--setting Name=Value]... [--events FILE]`.
namespace FrontHost
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;

    internal static class Program
    {
        private const string Usage =
@"FrontHost: stands in for the POS host program; starts the plugin on a main and a second terminal and plays
host events to it, printing what they print (popups, replies, refusals).

  FrontHost.exe --plugin PLUGIN.dll --data FOLDER [--setting Name=Value]... [--events FILE]

  --plugin   the plugin's dll; its folder is each terminal's AppDomain base, its .dll.config the configuration
  --data     per terminal, FOLDER/main and FOLDER/second: storage, configs and plugin.log (the plugin's log)
  --setting  written into the .dll.config before the start (StringCollections: Name=a|b|c)
  --events   the events (default: standard input), one a line:

  # comment; words separated by spaces, ""quotes"" keep spaces, {order:N} is the id of order N;
  # any event may start with: at main | at second   (default: main)
  product NAME [code CODE] [unit UNIT]
  order N ITEM [; ITEM]...           ITEM: NAME AxP [vat V] [MOD]...
                                           service NAME AxP [vat V]
                                           compound A COMP [/ COMP] [common MOD...]
                                     COMP: NAME SUM [vat V] [MOD]...    MOD: + [deleted] NAME AxP [vat V]
  data KEY [JSON]                    custom data of the plugin (both terminals unless `at`); no JSON removes
  pay N PAY...                       sale cheque; PAY: NAME=SUM (cash) or card:NAME=SUM
  prepay N PAY...                    prepayment cheque
  close N PAY...                     closing cheque after prepayments
  refund N [PAY...]                  refund of the whole order
  return N ITEM [; ITEM]... [by PAY...]   product return of items of order N
  cancel N                           cancels the last cheque of order N
  press menu CAPTION | press order N CAPTION | press payment N CAPTION
  screen N                           payment screen updated: prints its buttons
  call [PLUGIN.]OPERATION JSON       external operation on the main terminal; prints the reply
  culture [terminal] CULTURE [UICULTURE]   CurrentCultureChanged; prints a plugin thread's culture
  custom [KEY]                       prints the custom data
  external N                         prints the external data of order N
  dispose                            disposes the plugins, keeping their AppDomains for the events after it
  stop                               disposes the plugins and unloads their AppDomains

Exit code: 1 when the plugin did not start or an event failed, 2 for wrong arguments.";

        private static int Main(string[] args)
        {
            // Run in a terminal's AppDomain as its entry assembly (see FrontHostRunner.Enter). The POS runs
            // on the .NET Framework, WPF included; under Mono the domain loads Microsoft's WPF assemblies from
            // the host's folder (MonoWpf.props), so that the plugin's window types load.
            if (args.Length == 2 && args[0] == TerminalDomain.EntryArgument)
            {
                foreach (var wpf in new[] { "WindowsBase", "PresentationCore", "PresentationFramework" })
                {
                    if (File.Exists(Path.Combine(args[1], wpf + ".dll")))
                        Assembly.LoadFrom(Path.Combine(args[1], wpf + ".dll"));
                }
                AppDomain.CurrentDomain.SetData(TerminalDomain.EntryArgument, new TerminalDomain());
                return 0;
            }

            string plugin = null, data = null, events = null;
            var settings = new List<KeyValuePair<string, string>>();
            for (var i = 0; i < args.Length; i++)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--plugin": plugin = value; i++; break;
                    case "--data": data = value; i++; break;
                    case "--events": events = value; i++; break;
                    case "--setting" when value?.Contains("=") == true:
                        var equals = value.IndexOf('=');
                        settings.Add(new KeyValuePair<string, string>(value.Substring(0, equals), value.Substring(equals + 1)));
                        i++;
                        break;
                    case "--help":
                    case "-h":
                        Console.WriteLine(Usage);
                        return 0;
                    default:
                        plugin = data = null;
                        i = args.Length;
                        break;
                }
            }

            if (plugin == null || data == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            Console.OutputEncoding = new UTF8Encoding(false);
            using var host = new FrontHostRunner(Console.Out);
            try
            {
                host.Start(plugin, data, settings);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"The plugin did not start: {exception.GetType().Name}: {exception.Message}");
                return 1;
            }

            var failed = false;
            using var input = events == null ? Console.In : new StreamReader(events);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                try
                {
                    host.Run(line);
                }
                catch (Exception exception) when (exception is FormatException || exception is InvalidOperationException)
                {
                    Console.WriteLine($"error: {exception.Message}");
                    failed = true;
                }
            }

            return failed ? 1 : 0;
        }
    }
}
