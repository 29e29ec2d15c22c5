/*
 * Demonstrates the library from the command line: it parses an endpoint string, checks a generated
 * session code typed back in lowercase with dashes, opens and acknowledges one frame, and prints a
 * cleaned file name.
 */
using System;
using System.IO;
using RemoteHelp;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("usage: Example.exe \"rh1|host|port|fingerprint\" file-name");
            // Exit code 2 marks wrong usage; a full run returns 0.
            return 2;
        }
        try
        {
            var endpoint = Endpoint.Parse(args[0]);
            Console.WriteLine("host {0}, port {1}, fingerprint {2}", endpoint.Host, endpoint.Port, endpoint.Fingerprint);
        }
        catch (InvalidDataException e)
        {
            // A malformed endpoint only prints its message, and the demo goes on.
            Console.WriteLine(e.Message);
        }

        string code = Rules.Code();
        var access = new ClientAccess(code, false);
        string typed = (code.Substring(0, 4) + "-" + code.Substring(4, 4) + "-" + code.Substring(8)).ToLowerInvariant();
        Console.WriteLine("session code {0}, typed as {1}: {2}", code, typed, access.Check(typed) ? "accepted" : "refused");

        using (var window = new FrameWindow())
        {
            var lease = window.Begin();
            Console.WriteLine("frames in flight: {0}", window.Count);
            window.Acknowledge(lease.Id);
            Console.WriteLine("after the acknowledgement: {0}", window.Count);
        }

        Console.WriteLine("safe name: {0}", Rules.SafeName(args[1]));
        return 0;
    }
}
