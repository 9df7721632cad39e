/*
 * Connects standard input and a UTF-8 standard output writer to a Bridge whose adapter factory
 * lists a custom OPC DA adapter, then an automation one, and exits with 0 once RunAsync finishes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using OpcDaBridge;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // UTF8Encoding(false) writes no byte-order mark.
        var stdoutWriter = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        {
            AutoFlush = true,
            NewLine = "\n",
        };
        // Console.Write output now goes to stderr, so only stdoutWriter writes to stdout.
        Console.SetOut(Console.Error);
        var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var bridge = new Bridge(
            () => new FallbackOpcDaAdapter(new Func<IOpcDaAdapter>[]
            {
                () => new CustomOpcDaAdapter(),
                () => new AutomationOpcDaAdapter(null)
            }),
            stdoutWriter,
            null);
        await bridge.RunAsync(stdin);
        return 0;
    }
}
