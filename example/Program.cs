// Opens a monitoring session on the printer PRINTER, shows its status, sends FILE when one is given, and closes.
using System;
using NorreTec;

// Exit code 2 marks wrong usage, 1 a failed open.
if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- PRINTER [FILE]");
    return 2;
}

StatusAPI statusAPI = new StatusAPI();
ErrorCode errval = statusAPI.OpenMonPrinter(OpenType.TYPE_PRINTER, args[0]);
Console.WriteLine("OpenMonPrinter: " + errval);
if (errval != ErrorCode.SUCCESS)
{
    return 1;
}

Console.WriteLine("Status: " + statusAPI.Status);
if (args.Length > 1)
{
    Console.WriteLine("SendDataFile: " + statusAPI.SendDataFile(args[1]));
}
// Closes even when the send failed; the result is only printed.
Console.WriteLine("CloseMonPrinter: " + statusAPI.CloseMonPrinter());
return 0;
