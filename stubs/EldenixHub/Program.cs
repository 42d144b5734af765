// The Eldenix hub stand-in's console: EldenixHub <port> <home file> <user> <listen id>.
// A line "set <endpointId> <optionId> <value>" on standard input changes a value as a device would.
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.WriteLine("usage: EldenixHub <port> <home file> <user> <listen id>");
            return 2;
        }
        var hub = await EldenixHub.StartAsync(int.Parse(args[0]), args[1], args[2], args[3], Console.WriteLine);
        // Standard input is read beside the hub; Ctrl+C or a stop signal ends both.
        _ = Task.Run(async () =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 4 && words[0] == "set") await hub.SetAsync(words[1], words[2], Value(words[3]));
                else if (words.Length > 0) Console.WriteLine("usage: set <endpointId> <optionId> <value>");
            }
        });
        await hub.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>JSON text as it reads (true, 50, "up"), anything else as a string.</summary>
    static JsonNode Value(string text)
    {
        try { return JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException) { return JsonValue.Create(text); }
    }
}
